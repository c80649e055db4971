/*
 * Carries one versioned, sequenced control message with its type and raw JSON payload.
 */
using System.Text.Json;

namespace Ixsatia.Core;

public sealed record ModControlFrame(int Schema, long Sequence, int ConfigVersion, ModControlMessageType Type, JsonElement Payload);
