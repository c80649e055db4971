/*
 * Holds the latest mod control snapshot and command acknowledgement, and notifies subscribers when
 * either one arrives. AutoControlConfigJson reads and writes AutoControlConfig with web JSON
 * defaults and case-insensitive property names. AutoMenuMirror stores each value under one lock
 * and then raises Changed or AckChanged outside that lock. While Changed handlers run,
 * IsApplyingSnapshot reports true. Config and Runtime read from Latest and fall back to fixed
 * defaults until a snapshot has been applied.
 */
namespace Ixsatia.Core;

using System.Text.Json;

public static class AutoControlConfigJson
{
    /// <summary>
    /// Web defaults give camelCase names and lenient number handling, and case-insensitive matching
    /// also accepts other casings when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public static AutoControlConfig Deserialize(string json)
    {
        // A JSON literal null deserializes to null, and that case is turned into an
        // InvalidDataException.
        return JsonSerializer.Deserialize<AutoControlConfig>(json, Options)
               ?? throw new InvalidDataException("mod config");
    }

    public static JsonElement SerializeToElement(AutoControlConfig config)
    {
        return JsonSerializer.SerializeToElement(config, Options);
    }
}

public sealed class AutoMenuMirror
{
    private readonly object gate = new();
    private string lastAck = string.Empty;
    /// <summary>
    /// True only while Changed handlers for an applied snapshot are running.
    /// </summary>
    private bool applying;
    private ModControlSnapshot latest;
    private Action<ModControlSnapshot>? changed;
    private Action<string>? ackChanged;

    public ModControlSnapshot Latest { get => latest; private set => latest = value; }

    public string LastAck { get => lastAck; private set => lastAck = value; }

    public bool IsApplyingSnapshot
    {
        get
        {
            lock (gate) return applying;
        }
    }

    public event Action<ModControlSnapshot>? Changed
    {
        // Compare-and-swap loop that retries until no concurrent add or remove replaced the
        // delegate between the read and the swap.
        add { var previous = changed; Action<ModControlSnapshot>? comparand; do { comparand = previous; previous = Interlocked.CompareExchange(ref changed, comparand + value, comparand); } while (previous != comparand); }
        remove { var previous = changed; Action<ModControlSnapshot>? comparand; do { comparand = previous; previous = Interlocked.CompareExchange(ref changed, comparand - value, comparand); } while (previous != comparand); }
    }

    public event Action<string>? AckChanged
    {
        add { var previous = ackChanged; Action<string>? comparand; do { comparand = previous; previous = Interlocked.CompareExchange(ref ackChanged, comparand + value, comparand); } while (previous != comparand); }
        remove { var previous = ackChanged; Action<string>? comparand; do { comparand = previous; previous = Interlocked.CompareExchange(ref ackChanged, comparand - value, comparand); } while (previous != comparand); }
    }

    public void ApplySnapshot(ModControlSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (gate)
        {
            // The flag is set and Latest is stored under the same lock, so a reader that sees the
            // flag also sees the new snapshot.
            applying = true;
            Latest = snapshot;
        }
        try
        {
            changed?.Invoke(snapshot);
        }
        finally
        {
            // Runs even when a handler throws, so the flag cannot stay set after the exception
            // propagates.
            lock (gate) applying = false;
        }
    }

    public void ApplyAck(CommandAck ack)
    {
        lock (gate) LastAck = ack.Status;
        ackChanged?.Invoke(ack.Status);
    }

    /// <summary>
    /// Latest is null until the first ApplySnapshot, and these default values stand in until then.
    /// </summary>
    public AutoControlConfig Config => Latest?.Config ?? new AutoControlConfig(false, false, false, false, false, false, -1, -1, false, string.Empty, string.Empty, false, false, false, 60, 1.0d, 0, false, 60);

    public ModRuntimeSnapshot Runtime => Latest?.Runtime ?? new ModRuntimeSnapshot(0, string.Empty, -1, -1, 0.0d, 0.0d, 0, 0, 0, 0, string.Empty, string.Empty, -1, string.Empty, 0, 0, -1, false, false, false);
}
