/*
 * Names five game watchdog states; Unknown is the default zero value.
 */
namespace Ixsatia.Core;

public enum GameWatchdogState
{
    Unknown,
    Healthy,
    Suspect,
    Frozen,
    Suppressed
}
