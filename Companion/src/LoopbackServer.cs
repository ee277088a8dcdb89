/*
 * Serves a minimal HTTP/1.1 API on the loopback address only. Each accepted connection runs on its
 * own task, which reads one request, routes it by path and method to CompanionService, writes one
 * JSON response and then closes. Apart from OPTIONS and GET /health, requests must carry the
 * expected x-cyveria-client value and a client key equal to the bridge key. Exceptions become
 * status codes: unauthorized 401, invalid data 400, invalid operation 400 (or 422 for
 * PREFLIGHT_BLOCKED), and anything else 500.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYVERIA.Companion;

internal sealed class LoopbackServer
{
    public const int Port = 39483;
    /// <summary>
    /// Caps Content-Length at 3 MiB, which is 3,145,728 bytes.
    /// </summary>
    private const int MaximumBodyBytes = 3 * 1024 * 1024;
    private readonly CompanionService _service;
    private readonly string _bridgeKey;

    private readonly TcpListener _listener = new(IPAddress.Loopback, Port);
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public LoopbackServer(CompanionService service, string bridgeKey)
    {
        _service = service;
        _bridgeKey = bridgeKey;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Allows a backlog of up to 32 pending connections.
        _listener.Start(32);
        while (!cancellationToken.IsCancellationRequested)
        {
            var client = await _listener.AcceptTcpClientAsync(cancellationToken);
            // Not awaited, so the accept loop keeps going. HandleAsync catches its own exceptions,
            // and the token only decides whether the task starts.
            _ = Task.Run(() => HandleAsync(client), cancellationToken);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                var request = await ReadRequestAsync(stream);
                // CORS preflight requests get 204 with an empty body before any header check.
                if (request.Method == "OPTIONS") { await WriteAsync(stream, 204, new { }); return; }
                // Health is served without client headers; every other route must first pass the
                // header and key check.
                if (request.Path == "/health" && request.Method == "GET") await WriteAsync(stream, 200, _service.Health());
                else if (!string.Equals(request.Headers.GetValueOrDefault("x-cyveria-client"), "cyveria-host-v1", StringComparison.Ordinal)
                    || !FixedTimeEquals(request.Headers.GetValueOrDefault("x-cyveria-client-key"), _bridgeKey))
                    await WriteAsync(stream, 403, new { error = "CLIENT_HEADER_REQUIRED" });
                else if (request.Path == "/v1/preflight" && request.Method == "POST") await WriteAsync(stream, 200, _service.Analyze(Deserialize<PreflightRequest>(request.Body)));
                else if (request.Path == "/v1/open" && request.Method == "POST") await WriteAsync(stream, 200, await _service.OpenAsync(Deserialize<OpenRequest>(request.Body)));
                else if (request.Path == "/v1/auth/start" && request.Method == "POST")
                {
                    // The body must be a JSON object whose values are strings. Missing keys reach
                    // StartAuth as null.
                    var values = Deserialize<Dictionary<string, string>>(request.Body);
                    await WriteAsync(stream, 202, _service.StartAuth(values.GetValueOrDefault("host"), values.GetValueOrDefault("platform"), values.GetValueOrDefault("arch")));
                }
                else if (request.Path == "/v1/account" && request.Method == "GET") await WriteAsync(stream, 200, await _service.AccountAsync());
                else if (request.Path == "/v1/logout" && request.Method == "POST") { await _service.LogoutAsync(); await WriteAsync(stream, 200, new { deleted = true }); }
                else await WriteAsync(stream, 404, new { error = "NOT_FOUND" });
            }
            catch (UnauthorizedAccessException ex) { await WriteAsync(stream, 401, new { error = ex.Message }); }
            catch (InvalidDataException ex) { await WriteAsync(stream, 400, new { error = ex.Message }); }
            catch (InvalidOperationException ex) { await WriteAsync(stream, ex.Message == "PREFLIGHT_BLOCKED" ? 422 : 400, new { error = ex.Message }); }
            catch (Exception ex) { await WriteAsync(stream, 500, new { error = ex.GetType().Name }); }
        }
    }

    /// <summary>
    /// A body of literal null becomes INVALID_JSON (400). Malformed or empty JSON throws
    /// JsonException, which the general catch turns into 500.
    /// </summary>
    private T Deserialize<T>(byte[] body) => JsonSerializer.Deserialize<T>(body, _json)
        ?? throw new InvalidDataException("INVALID_JSON");

    /// <summary>
    /// Reads the header block one byte at a time until the blank line, so no body bytes are
    /// consumed early.
    /// </summary>
    private static async Task<HttpRequest> ReadRequestAsync(Stream stream)
    {
        using var headerBuffer = new MemoryStream();
        var sentinel = new byte[] { 13, 10, 13, 10 };
        var matched = 0;
        // The header block, terminator included, is limited to 65,536 bytes; otherwise
        // HEADERS_TOO_LARGE is thrown.
        while (headerBuffer.Length < 65536)
        {
            var value = stream.ReadByte();
            if (value < 0) throw new InvalidDataException("EMPTY_REQUEST");
            headerBuffer.WriteByte((byte)value);
            // Tracks how much of CRLFCRLF has been matched, restarting at 1 when a mismatching
            // byte is itself CR. For example, CR LF CR CR LF CR LF first reaches 3, drops back to
            // 1 at the second CR, then completes at 4.
            matched = value == sentinel[matched] ? matched + 1 : value == sentinel[0] ? 1 : 0;
            if (matched == sentinel.Length) break;
        }
        if (matched != sentinel.Length) throw new InvalidDataException("HEADERS_TOO_LARGE");
        // Drops the four terminator bytes before splitting into lines.
        var lines = Encoding.ASCII.GetString(headerBuffer.ToArray(), 0, checked((int)headerBuffer.Length - sentinel.Length)).Split("\r\n");
        var requestLine = lines.FirstOrDefault() ?? throw new InvalidDataException("EMPTY_REQUEST");
        var parts = requestLine.Split(' ');
        if (parts.Length < 2) throw new InvalidDataException("INVALID_REQUEST");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped, and a repeated header
            // keeps its last value.
            if (separator > 0) headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }
        // A missing or non-numeric Content-Length means an empty body.
        var length = headers.TryGetValue("Content-Length", out var rawLength) && int.TryParse(rawLength, out var parsedLength)
            ? parsedLength : 0;
        if (length < 0 || length > MaximumBodyBytes) throw new InvalidDataException("BODY_SIZE_LIMIT");
        var body = new byte[length];
        var offset = 0;
        // ReadAsync may return fewer bytes than asked, so the read repeats. A 0 means the peer
        // closed early, and the resulting EndOfStreamException becomes 500.
        while (offset < length)
        {
            var read = await stream.ReadAsync(body.AsMemory(offset, length - offset));
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        // The method is upper-cased and the query string dropped, so get /v1/account?x=1 routes as
        // GET /v1/account.
        return new HttpRequest(parts[0].ToUpperInvariant(), parts[1].Split('?')[0], headers, body);
    }

    /// <summary>
    /// Sends headers then body, with no body for 204. Connection: close matches the
    /// one-request-per-connection handling.
    /// </summary>
    private async Task WriteAsync(Stream stream, int status, object payload)
    {
        var body = status == 204 ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(payload, _json);
        // Any status not listed is labelled Internal Server Error.
        var reason = status switch
        {
            200 => "OK", 202 => "Accepted", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized",
            403 => "Forbidden", 404 => "Not Found", 422 => "Unprocessable Entity", _ => "Internal Server Error"
        };
        var headers = $"HTTP/1.1 {status} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-CYVERIA-Client, X-CYVERIA-Client-Key\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers));
        if (body.Length > 0) await stream.WriteAsync(body);
    }

    /// <summary>
    /// A missing header counts as an empty string. Byte lengths are compared first, and then the
    /// bytes are compared in constant time.
    /// </summary>
    private static bool FixedTimeEquals(string? left, string right)
    {
        var a = Encoding.UTF8.GetBytes(left ?? "");
        var b = Encoding.UTF8.GetBytes(right ?? "");
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    private sealed record HttpRequest(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);
}
