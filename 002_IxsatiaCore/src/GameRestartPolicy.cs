/*
 * Counts restart attempts under a lock, refusing more once maxAttempts is reached or after Cancel.
 * MarkHealthy clears the count once the latest start has run for stableAfter. Callers take an
 * attempt number from TryBegin and pass it to DelayFor.
 */
namespace Ixsatia.Core;

public sealed class GameRestartPolicy : IDisposable
{
    private readonly object gate = new();
    private readonly int maxAttempts;
    private readonly TimeSpan stableAfter;
    private int attempts;
    private DateTimeOffset? lastStart;
    private bool canceled;

    public GameRestartPolicy(int maxAttempts = 2, TimeSpan? stableAfter = null)
    {
        this.maxAttempts = maxAttempts;
        this.stableAfter = stableAfter ?? TimeSpan.FromMinutes(1);
    }

    public int Attempts { get { lock (gate) return attempts; } }

    public bool TryBegin(DateTimeOffset now, out int attempt)
    {
        lock (gate)
        {
            // With the default of 2, a third call fails and reports attempt 2 until MarkHealthy or
            // Reset clears the count.
            if (canceled || attempts >= maxAttempts) { attempt = attempts; return false; }
            attempts++; lastStart = now; attempt = attempts;
            return true;
        }
    }

    public TimeSpan DelayFor(int attempt) => attempt <= 1
        ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5);

    public void MarkHealthy(DateTimeOffset now)
    {
        lock (gate)
        {
            if (canceled) return;
            if (lastStart is { } s && now - s >= stableAfter) { attempts = 0; lastStart = null; }
        }
    }

    public void Cancel() { lock (gate) canceled = true; }
    public void Reset() { lock (gate) { canceled = false; attempts = 0; lastStart = null; } }
    public void Dispose() => Cancel();
}
