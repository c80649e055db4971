using System.Diagnostics;

namespace Ixsatia.Core;

/// <summary>
/// Wall clock for expiry; Stopwatch ticks for the offline window, which a changed system clock
/// does not move.
/// </summary>
public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public long Timestamp => Stopwatch.GetTimestamp();

    public TimeSpan Since(long timestamp) => TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - timestamp) / (double)Stopwatch.Frequency);
}
