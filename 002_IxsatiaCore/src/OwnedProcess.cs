/*
 * Accepts a process as owned when its full path matches the expected one ignoring case. Its start
 * time must also lie between launch minus two seconds and now plus two seconds.
 */
namespace Ixsatia.Core;

public static class OwnedProcess
{
    public static bool Matches(string path, string expected,
        DateTimeOffset start, DateTimeOffset launch) =>
        string.Equals(Path.GetFullPath(path), Path.GetFullPath(expected),
            StringComparison.OrdinalIgnoreCase)
        && start >= launch.AddSeconds(-2)    // OS creation vs. Process.Start timing
        && start <= DateTimeOffset.UtcNow.AddSeconds(2);
}
