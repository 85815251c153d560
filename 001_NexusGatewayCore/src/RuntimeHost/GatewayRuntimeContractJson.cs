/*
 * Defines one strict System.Text.Json configuration for runtime contracts and wraps it with
 * validation and size limits. Serialization validates the value, encodes it, then checks its byte
 * length, while deserialization checks the length before parsing, rejects a null result and
 * validates again. The IPC variants write compact output and apply the separate IPC envelope cap.
 * Timestamps go through a converter that accepts only explicit UTC strings.
 */
#pragma warning disable CS1591, CA1707

using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Gateway.Core.RuntimeHost;

/// <summary>
/// Requires every timestamp to retain an explicit UTC designator and serializes it round-trip safely.
/// </summary>
internal sealed class StrictUtcDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset> {
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        // A non-string token leaves text null and fails here, and so does a string whose suffix is
        // neither a literal "Z" nor "+00:00", such as one ending "+01:00". A string that fails to
        // parse, or parses to a non-zero offset, is rejected as well.
        if (text?.EndsWith("Z", StringComparison.Ordinal) != true && text?.EndsWith("+00:00", StringComparison.Ordinal) != true || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) || value.Offset != TimeSpan.Zero) throw new JsonException("A timestamp must be an unambiguous UTC value.");
        return value;
    }
    /// <summary>
    /// Converting to UtcDateTime before applying the "O" format makes the output end in "Z", so
    /// Read accepts whatever Write produces.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteStringValue(value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
}

/// <summary>
/// Deterministic and bounded JSON encoding for persistent runtime-host IPC.
/// </summary>
public static class GatewayRuntimeContractJson {
    /// <summary>
    /// This caps nesting for both reading and writing, so an over-deep body fails inside the
    /// serializer.
    /// </summary>
    private const int GatewayRuntimeMaxJsonDepth = 32;

    private static readonly JsonSerializerOptions CompactOptions = CreateOptions(false);
    private static readonly JsonSerializerOptions IndentedOptions = CreateOptions(true);

    /// <summary>
    /// Serializes a contract value to one validated UTF-8 JSON body.
    /// </summary>
    public static byte[] SerializeToUtf8<T>(T value, bool writeIndented = true) {
        GatewayRuntimeContractValidator.Validate(value);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, writeIndented ? IndentedOptions : CompactOptions);
        CheckBounded(bytes.Length, GatewayRuntimeContractVersions.MaxContractBytes);
        return bytes;
    }

    /// <summary>
    /// Deserializes a validated contract value from UTF-8 JSON.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json, int? maxBytes = null) {
        // A caller-supplied maxBytes replaces the default contract cap instead of adding to it,
        // and the check runs before any parsing work is done.
        CheckBounded(utf8Json.Length, maxBytes ?? GatewayRuntimeContractVersions.MaxContractBytes);
        // Compact options are used for every read, because indentation only changes how JSON is
        // written.
        var value = JsonSerializer.Deserialize<T>(utf8Json, CompactOptions);
        // A JSON body that is the literal null deserializes to null for a reference type, so it is
        // stopped here before validation.
        if (value is null) throw new GatewayRuntimeContractException("The contract body is null.");
        GatewayRuntimeContractValidator.Validate(value);
        return value;
    }

    /// <summary>
    /// Deserializes one contract value from a persistent-IPC body using the explicit control-plane size cap.
    /// </summary>
    public static T DeserializeIpc<T>(ReadOnlySpan<byte> utf8Json) =>
        Deserialize<T>(utf8Json, GatewayRuntimeContractVersions.MaxIpcEnvelopeBytes);

    /// <summary>
    /// Serializes one validated value to a bounded persistent-IPC JSON body.
    /// </summary>
    public static byte[] SerializeIpcToUtf8<T>(T value) {
        var bytes = SerializeToUtf8(value, writeIndented: false);
        // SerializeToUtf8 has already checked MaxContractBytes, so an IPC body must fit within
        // both limits.
        CheckBounded(bytes.Length, GatewayRuntimeContractVersions.MaxIpcEnvelopeBytes);
        return bytes;
    }

    private static JsonSerializerOptions CreateOptions(bool writeIndented) {
        // The Web defaults supply camelCase property names. The settings below reject unknown
        // members, comments, trailing commas and quoted numbers, and accept enums only as
        // camelCase strings.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web) {
            AllowTrailingCommas = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = GatewayRuntimeMaxJsonDepth,
            NumberHandling = JsonNumberHandling.Strict,
            PropertyNameCaseInsensitive = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = writeIndented,
            Converters = {
                new StrictUtcDateTimeOffsetJsonConverter(),
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false)
            }
        };
    }

    private static void CheckBounded(int length, int maximum) {
        // An empty body is rejected along with an oversized one; for example, a zero-length span
        // fails with length 0.
        if (length <= 0 || length > maximum) {
            throw new GatewayRuntimeContractException($"The runtime contract body length {length} is invalid or exceeds {maximum}");
        }
    }
}
