using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelviNia.Defs.Communication;

/// <summary>
/// Length-prefixed JSON protocol over NamedPipe:
/// [4-byte length][UTF-8 JSON body]
/// </summary>
public static class PipeProtocol
{
    public const string PipeName = "WelviNia_IPC";

    /// <summary>
    /// A null naming policy keeps property names exactly as in C#; reading ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true
    };

    // ── Write ──

    public static async Task WriteMessageAsync(Stream stream, byte[] data, CancellationToken ct = default)
    {
        // BitConverter follows machine byte order, so both ends must share that order, which holds
        // for same-machine pipe peers.
        var lenBuf = System.BitConverter.GetBytes(data.Length);
        await stream.WriteAsync(lenBuf.AsMemory(0, 4), ct).ConfigureAwait(false);
        await stream.WriteAsync(data, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    // ── Read ──

    /// <returns>null on EOF / broken pipe</returns>
    public static async Task<byte[]?> ReadMessageAsync(Stream stream, CancellationToken ct = default)
    {
        // Read 4-byte length
        var lengthBuf = new byte[4];
        var read = 0;
        // A pipe read may return fewer bytes than asked, so keep reading until all 4 length bytes
        // arrive.
        while (read < 4)
        {
            var n = await stream.ReadAsync(lengthBuf.AsMemory(read, 4 - read), ct).ConfigureAwait(false);
            if (n == 0) return null; // EOF
            read += n;
        }

        var length = System.BitConverter.ToInt32(lengthBuf, 0);
        // A zero, negative or over 10 MB (10,485,760 bytes) length is treated like a broken stream
        // and returns null.
        if (length <= 0 || length > 10 * 1024 * 1024) return null; // sanity check (10 MB max)

        var buffer = new byte[length];
        read = 0;
        while (read < length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read, length - read), ct).ConfigureAwait(false);
            // A stream ending mid-body is reported the same way as EOF.
            if (n == 0) return null;
            read += n;
        }

        return buffer;
    }

    // ── Request ──

    public sealed class PipeRequest
    {
        public string Command { get; set; } = "";
        public string? Payload { get; set; }
    }

    /// <summary>
    /// Serializes the request and writes it to the stream.
    /// </summary>
    public static async Task SendRequestAsync(Stream stream, PipeRequest request, CancellationToken ct = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(request, JsonOpts);
        await WriteMessageAsync(stream, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the next request from the stream.
    /// </summary>
    /// <returns>null on EOF</returns>
    public static async Task<PipeRequest?> ReceiveRequestAsync(Stream stream, CancellationToken ct = default)
    {
        var raw = await ReadMessageAsync(stream, ct).ConfigureAwait(false);
        if (raw == null) return null;

        // Deserialize may still throw on malformed JSON; only a missing frame yields null.
        return JsonSerializer.Deserialize<PipeRequest>(raw, JsonOpts);
    }

    // ── Response ──

    public sealed class PipeResponse
    {
        public bool Success { get; set; }
        public string? Data { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Serializes the response and writes it to the stream.
    /// </summary>
    public static async Task SendResponseAsync(Stream stream, PipeResponse response, CancellationToken ct = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(response, JsonOpts);
        await WriteMessageAsync(stream, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the next response from the stream.
    /// </summary>
    /// <returns>null on EOF / broken pipe</returns>
    public static async Task<PipeResponse?> ReceiveResponseAsync(Stream stream, CancellationToken ct = default)
    {
        var raw = await ReadMessageAsync(stream, ct).ConfigureAwait(false);
        if (raw == null) return null;

        return JsonSerializer.Deserialize<PipeResponse>(raw, JsonOpts);
    }

    // ── Helpers ──

    public static string Serialize<T>(T obj) => JsonSerializer.Serialize(obj, JsonOpts);
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOpts);
}
