/*
 * Returns the full path of the first existing java.exe, checking the bundled runtime, then the
 * configured path, then the game directory's runtime; returns empty if none exists.
 */
namespace Ixsatia.Core;
public static class LoginRuntime
{
    public static string ResolveJava(string applicationDirectory, string configuredJava, string gameDirectory)
    {
        foreach (var candidate in new[] { Path.Combine(applicationDirectory, "Runtime", "Manthe", "bin", "java.exe"), configuredJava, Path.Combine(gameDirectory, "Manthe", "bin", "java.exe") })
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        return "";
    }
}
