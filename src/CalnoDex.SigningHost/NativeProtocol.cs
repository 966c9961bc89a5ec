/*
 * Reads and writes length-prefixed JSON messages on byte streams and validates each request
 * strictly into a NativeRequest. ReadFrame pulls one frame off the input, Parse checks its JSON
 * shape, fields and values, and WriteResponse frames a LeaseResult for the reply. Requests and
 * replies both use a 4-byte little-endian length header followed by UTF-8 JSON, capped at
 * MaxMessageBytes. Every validation failure throws InvalidDataException rather than returning a
 * partial request.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace CalnoDex.SigningHost;

/// <summary>Length-framed protocol with strict version and field validation.</summary>
public static class NativeProtocol
{
    /// <summary>
    /// Upper bound on a payload in either direction, 65536 bytes. A zero-length payload is also
    /// refused.
    /// </summary>
    public const int MaxMessageBytes = 64 * 1024;
    /// <summary>
    /// Serializes reply fields in camelCase and leaves out fields whose value is null.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Returns null only when the stream ends before the first header byte. End of stream partway
    /// through the header or the payload makes ReadExactly throw.
    /// </summary>
    public static byte[]? ReadFrame(Stream input)
    {
        Span<byte> header = stackalloc byte[4];
        // The first byte is read on its own so that a clean end of input can be told apart from a
        // truncated header.
        int first = input.ReadByte();
        if (first < 0) return null;
        header[0] = (byte)first;
        input.ReadExactly(header[1..]);
        // For example, header bytes 10 00 00 00 give a length of 16, so exactly 16 payload bytes
        // are read next.
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length > MaxMessageBytes || length == 0) throw new InvalidDataException();
        byte[] payload = new byte[length];
        input.ReadExactly(payload);
        return payload;
    }

    public static NativeRequest Parse(byte[] payload)
    {
        // Checked again so that callers passing a payload that did not come from ReadFrame are
        // held to the same limits.
        if (payload.Length > MaxMessageBytes || payload.Length == 0) throw new InvalidDataException();
        using JsonDocument document = JsonDocument.Parse(payload, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            MaxDepth = 2,
            CommentHandling = JsonCommentHandling.Disallow
        });
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            // Duplicate keys and any key outside the four known names are rejected before any
            // value is read.
            if (!names.Add(property.Name) || property.Name is not ("v" or "requestId" or "method" or "operationId"))
                throw new InvalidDataException();
        }
        // The version is compared as raw JSON text, so 1.0 or "1" fails and only the bare number 1
        // passes.
        if (!root.TryGetProperty("v", out JsonElement version) || version.GetRawText() != "1" ||
            !root.TryGetProperty("requestId", out JsonElement requestElement) ||
            !root.TryGetProperty("method", out JsonElement methodElement) ||
            methodElement.ValueKind != JsonValueKind.String)
            throw new InvalidDataException();

        Guid requestId = ParseId(requestElement);
        string method = methodElement.GetString()!;
        if (method is not ("acquire" or "release" or "uncertain" or "recover" or "status"))
            throw new InvalidDataException();
        bool hasOperation = root.TryGetProperty("operationId", out JsonElement operationElement);
        // The operationId field must be absent for status and present for every other method.
        // Either mismatch is rejected.
        if (hasOperation != (method != "status")) throw new InvalidDataException();
        Guid? operationId = hasOperation ? ParseId(operationElement) : null;
        return new NativeRequest(requestId, method, operationId);
    }

    private static Guid ParseId(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String) throw new InvalidDataException();
        string raw = element.GetString()!;
        // Only the 36-character hyphenated form is accepted, and the all-zero GUID is refused.
        if (raw.Length != 36 || !Guid.TryParseExact(raw, "D", out Guid id) || id == Guid.Empty)
            throw new InvalidDataException();
        return id;
    }

    public static void WriteResponse(Stream output, Guid requestId, LeaseResult result)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1,
            requestId,
            ok = result.Ok,
            state = result.State,
            operationId = result.OperationId,
            error = result.Error
        }, ResponseOptions);
        // Refuses to send anything the reader's own size limit would reject.
        if (payload.Length > MaxMessageBytes) throw new InvalidDataException();
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)payload.Length);
        output.Write(header);
        output.Write(payload);
        // Flushes so that the peer receives each reply as soon as it is written, instead of
        // waiting for a buffer to fill.
        output.Flush();
    }
}
