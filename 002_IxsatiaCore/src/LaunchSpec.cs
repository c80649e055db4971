/*
 * The executable to run, the executables counted as its own, its arguments and an optional agent
 * JAR.
 */
namespace Ixsatia.Core;

public sealed record LaunchSpec(
    string Executable,
    string[] OwnedExecutables,
    string[] Arguments,
    string? AgentJar = null);
