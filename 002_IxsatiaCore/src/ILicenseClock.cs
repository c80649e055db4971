/*
 * Gives the current UTC time and a long timestamp that Since turns into a TimeSpan.
 */
namespace Ixsatia.Core;

public interface ILicenseClock
{
    public DateTimeOffset UtcNow { get; }

    public long Timestamp { get; }

    public TimeSpan Since(long timestamp);
}
