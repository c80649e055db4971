/*
 * Parses and validates the JSON messages exchanged with a running mod: control snapshots, command
 * acknowledgements and discovery descriptors. Snapshot and descriptor parsing first screen the raw
 * text with JsonGuard, then deserialize with web-default options. A snapshot can arrive as a
 * partial update that is merged field by field over a previous snapshot before deserialization.
 * Descriptors must also pass IsSane after deserialization, while acknowledgements are read
 * leniently, with absent fields falling back to -1 or an unknown status.
 */
namespace Ixsatia.Core;

using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>Validated control snapshot, optionally merged over a previous one.</summary>
/// <param name="Config">Current mod configuration.</param>
/// <param name="Runtime">Runtime snapshot.</param>
public sealed record ModControlSnapshot(
    AutoControlConfig Config,
    ModRuntimeSnapshot Runtime)
{
    /// <summary>
    /// The same options serialize the previous snapshot and read the merged result, so camelCase
    /// keys from both sides line up during merging.
    /// </summary>
    static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Without a previous snapshot nothing is merged; the payload must carry the whole snapshot,
    /// and a missing runtime part throws.
    /// </summary>
    public static ModControlSnapshot Parse(string json) => Parse(json, null);

    internal static ModControlSnapshot Parse(
        string? json,
        ModControlSnapshot? previous)
    {
        // Blank text and text containing a blocked fragment fail with the same message as a
        // non-object root, so callers cannot tell these cases apart.
        if (string.IsNullOrWhiteSpace(json) || JsonGuard.ContainsBlockedFragment(json))
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.ProtocolFieldsMustBeNonEmptyAnd);
        }

        // Malformed text throws JsonException from JsonNode.Parse; a well-formed array or scalar
        // root is rejected here.
        if (JsonNode.Parse(json) is not JsonObject semantic)
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.ProtocolFieldsMustBeNonEmptyAnd);
        }

        if (previous is not null)
        {
            var merged = JsonSerializer
                .SerializeToNode(previous, SerializerOptions)!
                .AsObject();

            foreach (var nested in semantic)
            {
                // In merge mode every top-level key must be the config or runtime key and hold an
                // object, so an unknown key or {"runtime": null} throws.
                if ((nested.Key != EnvironmentDiagnostics.Config
                    && nested.Key != EnvironmentDiagnostics.Runtime)
                    || nested.Value is not JsonObject partial)
                {
                    throw new InvalidDataException(
                        EnvironmentDiagnostics.SnapshotObjectExpected);
                }

                var target = merged[nested.Key]!.AsObject();
                // The merge is shallow: for example, previous config {a:1,b:2} updated with
                // {"config":{"b":5}} becomes {a:1,b:5}, and a nested object value replaces the old
                // one wholesale.
                foreach (var field in partial)
                {
                    // DeepClone is required because a JsonNode can belong to only one parent and
                    // this value is still attached to the incoming object; an explicit null clears
                    // the field.
                    target[field.Key] = field.Value?.DeepClone();
                }
            }

            semantic = merged;
        }

        var snapshot = JsonSerializer.Deserialize<ModControlSnapshot>(semantic, SerializerOptions)
            ?? throw new InvalidDataException(
                EnvironmentDiagnostics.SnapshotJsonPayloadWasEmpty);

        // A missing config falls back to fixed defaults, but a missing runtime is treated as
        // invalid data.
        return snapshot with
        {
            Config = snapshot.Config ?? new AutoControlConfig(
                false, false, false, false, false, false, -1, -1, false,
                EnvironmentDiagnostics.DefaultFirstValue,
                EnvironmentDiagnostics.DefaultSecondValue,
                false, false, false, 60, 1d, 0, false, 60),
            Runtime = snapshot.Runtime ?? throw new InvalidDataException(
                EnvironmentDiagnostics.SnapshotRuntimeMissing),
        };
    }
}

/// <summary>Validated write result keyed by the original request sequence.</summary>
public sealed record CommandAck(long RequestSequence, string Status)
{
    /// <summary>
    /// Malformed JSON, a non-integer sequence or a non-string status throws; a missing sequence
    /// becomes -1 and a missing or null status becomes the unknown value.
    /// </summary>
    public static CommandAck Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var sequence = root.TryGetProperty(EnvironmentDiagnostics.RequestSequence, out var s)
            ? s.GetInt64()
            : -1;
        var status = root.TryGetProperty(EnvironmentDiagnostics.Status, out var value)
            ? value.GetString() ?? EnvironmentDiagnostics.Unknown
            : EnvironmentDiagnostics.Unknown;
        return new(sequence, status);
    }

    /// <summary>True when the active mod accepted the command.</summary>
    public bool IsSuccess
        => Status == EnvironmentDiagnostics.Ok || Status == EnvironmentDiagnostics.Deduplicated;
}

/// <summary>Published loopback control advertisement for one live process.</summary>
public sealed record ModDiscoveryRecord(
    int Schema,
    int Pid,
    long ProcessStartTime,
    int Port,
    int ProtocolVersion,
    string ModVersion,
    string ServerId,
    int PlayerId,
    string PlayerName)
{
    /// <summary>
    /// Strict number handling makes quoted numbers such as "8080" fail, even though web defaults
    /// would otherwise accept them.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.Strict,
    };

    /// <summary>True when the descriptor passes structural validation.</summary>
    public bool IsSane
        => Schema == 1
            && Pid > 0
            && Port is >= 1 and <= 65535
            && ProtocolVersion >= 1
            && ModVersion is { Length: <= 64 }
            && ServerId is { Length: <= 128 }
            && PlayerName is { Length: <= 256 };

    /// <summary>Deserializes one descriptor from JSON.</summary>
    public static ModDiscoveryRecord FromJson(string json)
    {
        // The fragment screen runs on the raw text before any parsing, so a match anywhere,
        // including inside a string value, rejects the descriptor.
        if (JsonGuard.ContainsBlockedFragment(json))
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.DiscoveryDescriptorIsEmpty);
        }

        // Deserialize yields null only for a literal null root; malformed JSON throws
        // JsonException instead.
        var value = JsonSerializer.Deserialize<ModDiscoveryRecord>(json, Json);
        if (value is null)
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.DiscoveryDescriptorWasNull);
        }

        // For example, Port 0, Schema 2 or a null ModVersion fails, because the length patterns
        // require non-null strings.
        if (!value.IsSane)
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.DiscoveryDescriptorFailedValidation);
        }

        return value;
    }

    /// <summary>Serializes the descriptor as UTF-8 JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>Rejects payloads that contain blocked fragments.</summary>
static class JsonGuard
{
    static readonly string[] BlockedFragments =
    [
        EnvironmentDiagnostics.BlockedFragment1,
        EnvironmentDiagnostics.BlockedFragment2,
        EnvironmentDiagnostics.BlockedFragment3,
        EnvironmentDiagnostics.BlockedFragment4,
        EnvironmentDiagnostics.BlockedFragment5,
        EnvironmentDiagnostics.BlockedFragment6,
        EnvironmentDiagnostics.BlockedFragment7,
    ];

    /// <summary>True when the value contains any blocked fragment, ignoring case.</summary>
    public static bool ContainsBlockedFragment(string value)
    {
        foreach (var fragment in BlockedFragments)
        {
            // Matching is an ordinal, case-insensitive substring search, and the first hit stops
            // the scan.
            if (value.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
