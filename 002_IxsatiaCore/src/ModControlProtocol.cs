/*
 * Sends and receives control messages as a 4-byte big-endian length prefix followed by a UTF-8
 * JSON body of 2 to 16 KiB. Encode and Decode both require the current schema and a non-negative
 * sequence and config version. ReadAsync reads the prefix and body from a stream, then rebuilds
 * the framed buffer for Decode, so stream input and buffer input pass the same checks.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixsatia.Core;

public static class ModControlProtocol
{
    public const int Schema = 1;
    public const int MaxFrameBytes = 16 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums are
    /// written as names rather than numbers. Encode, Decode and Payload all share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public static byte[] Encode(ModControlFrame frame)
    {
        if (frame.Schema != Schema || frame.Sequence < 0 || frame.ConfigVersion < 0) throw new InvalidDataException("控制帧契约无效");
        var body = JsonSerializer.SerializeToUtf8Bytes(frame, JsonOptions);
        // Two bytes is the size of the smallest JSON object, "{}".
        if (body.Length is < 2 or > MaxFrameBytes) throw new InvalidDataException("控制帧大小无效");
        var output = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(0, 4), body.Length);
        body.CopyTo(output.AsSpan(4));
        return output;
    }

    public static ModControlFrame Decode(ReadOnlySpan<byte> framed)
    {
        // Six bytes is the 4-byte prefix plus the 2-byte minimum body.
        if (framed.Length < 6) throw new InvalidDataException("控制帧必须包含完整长度前缀");
        var length = BinaryPrimitives.ReadInt32BigEndian(framed[..4]);
        // The prefix must equal the remaining byte count exactly, so a 10-byte input needs a
        // prefix of 6, and any extra bytes after the body are rejected.
        if (length is < 2 or > MaxFrameBytes || length != framed.Length - 4) throw new InvalidDataException("控制帧长度无效");
        var frame = JsonSerializer.Deserialize<ModControlFrame>(framed[4..], JsonOptions) ?? throw new InvalidDataException("控制帧内容为空");
        if (frame.Schema != Schema || frame.Sequence < 0 || frame.ConfigVersion < 0) throw new InvalidDataException("控制帧契约无效");
        // The guard checks the raw JSON text, so it can see properties that typed deserialization
        // ignores.
        if (ModControlGuard.IsUnsafeV1Json(Encoding.UTF8.GetString(framed[4..]))) throw new InvalidDataException("控制帧不得携带不支持的字段或账号");
        return frame;
    }

    public static async ValueTask WriteAsync(Stream stream, ModControlFrame frame, CancellationToken cancel = default)
    {
        await stream.WriteAsync(Encode(frame), cancel);
        await stream.FlushAsync(cancel);
    }

    public static async ValueTask<ModControlFrame> ReadAsync(Stream stream, CancellationToken cancel = default)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, cancel);
        var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // The length is checked before the buffer is allocated, so a bad prefix cannot force a
        // large allocation.
        if (length is < 2 or > MaxFrameBytes) throw new InvalidDataException("控制帧长度无效");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancel);
        var framed = new byte[4 + length];
        prefix.CopyTo(framed, 0);
        body.CopyTo(framed, 4);
        return Decode(framed);
    }

    /// <summary>
    /// Payload uses the frame options so that payload property names and enum values are written
    /// the same way as the frame's.
    /// </summary>
    public static JsonElement Payload(object value) => JsonSerializer.SerializeToElement(value, JsonOptions);
}
