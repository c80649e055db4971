/*
 * Names four browser login failure causes; MissingHelper is the default zero value.
 */
namespace Ixsatia.Core;

public enum BrowserLoginFailure
{
    MissingHelper,
    MissingJava,
    HelperStartFailed,
    ExchangeFailed
}
