/*
 * Classifies a game session as healthy, suspect or frozen by how long no heartbeat has been seen,
 * and recommends a restart only when frozen. The flags from SetSessionState suppress this
 * judgement during a pause or relocation, or while the process or control link is down.
 * ResetAfterRestart clears the heartbeat, so a new process reads as Unknown until its first beat.
 */
namespace Ixsatia.Core;

public sealed record GameWatchdogResult(GameWatchdogState State, TimeSpan Silence, bool RestartRecommended);

public sealed class GameHangWatchdog : IDisposable
{
    private readonly object gate = new();
    private readonly TimeSpan suspectAfter;
    private readonly TimeSpan frozenAfter;
    private DateTimeOffset? heartbeat;
    private bool processAlive, controlConnected;
    private bool intentionalPause, relocation, disposed;

    public GameHangWatchdog(TimeSpan suspectAfter, TimeSpan frozenAfter)
    {
        this.suspectAfter = suspectAfter; this.frozenAfter = frozenAfter;
    }
    public GameHangWatchdog() : this(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)) { }

    public void ObserveHeartbeat(DateTimeOffset at) { lock (gate) { if (!disposed) heartbeat = at; } }
    public void SetSessionState(bool processAlive, bool controlConnected, bool intentionalPause, bool relocation)
    {
        lock (gate)
        {
            if (disposed) return;
            this.processAlive = processAlive;
            this.controlConnected = controlConnected;
            this.intentionalPause = intentionalPause;
            this.relocation = relocation;
        }
    }

    public GameWatchdogResult Evaluate(DateTimeOffset now)
    {
        lock (gate)
        {
            // Suppression is checked before silence, so a stale heartbeat during a pause never
            // yields Frozen.
            if (disposed || intentionalPause || relocation || !processAlive || !controlConnected)
                return new(GameWatchdogState.Suppressed, TimeSpan.Zero, false);
            if (heartbeat is null)
                return new(GameWatchdogState.Unknown, TimeSpan.Zero, default);
            var silence = now - heartbeat.Value;
            // With the defaults, 4 s of silence is Healthy, 5 s is Suspect, and 15 s or more is
            // Frozen.
            if (silence >= frozenAfter)
                return new(GameWatchdogState.Frozen, silence, true);
            if (silence >= suspectAfter)
                return new(GameWatchdogState.Suspect, silence, false);
            return new(GameWatchdogState.Healthy, silence, false);
        }
    }

    public void ResetAfterRestart(DateTimeOffset at)
    {
        lock (gate) { if (!disposed) { heartbeat = null; processAlive = true; controlConnected = true; intentionalPause = false; relocation = false; } }
    }

    public void Dispose() { lock (gate) disposed = true; }
}
