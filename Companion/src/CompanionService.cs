/*
 * Checks SVG sent by a client and relays sign-in and import calls to a remote API. For a check,
 * the SVG is written to a temporary file, sanitized in place and analysed against the embedded
 * manufacturing rules, and the result is mapped to answer records with localized messages. Sign-in
 * is two-step: StartAuth remembers a pending request id, and the next AccountAsync exchanges it
 * for a grant saved to disk. RequireToken reads the bearer token back from that file on every
 * call. OpenAsync chains the check, the account lookup and the import upload, and it reuses the
 * sanitized SVG. Every HTTP call goes through SendAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CYVERIA.CorelPlugin;
using CYVERIA.Shared;

namespace CYVERIA.Companion;

/// <summary>
/// Request body for a check. Analyze writes a null Svg as empty text, and any Mode other than
/// exactly "neon-flex" is treated as box.
/// </summary>
internal class PreflightRequest
{
    public string Svg { get; set; } = "";
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public string Mode { get; set; } = "box";
    public string? Host { get; set; }
    public string? Platform { get; set; }
    public string? FileName { get; set; }
    public string? Locale { get; set; }
}

internal sealed class OpenRequest : PreflightRequest
{
    public bool OpenBrowser { get; set; }
}

internal sealed record PreflightLocation(double XMm, double YMm);

internal sealed record PreflightIssueAnswer(string Id, string Code, string Severity, string MessageKey, string Message,
    IList<PreflightLocation> Locations, IList<string> GeometryRefs, bool CanIgnore, bool CanAutoFix);

internal sealed record PreflightAnswer(bool CanSend, int ErrorCount, int WarningCount, string Mode, int PathCount,
    int EndpointCount, double TotalLengthMm, string GeometryHash, IList<PreflightIssueAnswer> Issues);

internal sealed class CompanionService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serialize
    /// request bodies, read responses and read and write the grant file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new();
    /// <summary>
    /// The stored grant is written by AccountAsync and read by RequireToken. LogoutAsync deletes
    /// it, and so does SendAsync on any 401 response.
    /// </summary>
    private readonly string _grantPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVERIA", "Companion", "grant.json");
    /// <summary>
    /// Set by StartAuth. Cleared after a successful token exchange, or by LogoutAsync.
    /// </summary>
    private string? _pendingRequestId;

    public object Health() => new
    {
        status = "ok",
        version = PluginVersion.MarketingVersion,
        display = PluginVersion.Display,
        informational = PluginVersion.Informational,
        userAgent = PluginVersion.UserAgent
    };

    public PreflightAnswer Analyze(PreflightRequest request) => Analyze(request, out _);

    private PreflightAnswer Analyze(PreflightRequest request, out string sanitizedSvg)
    {
        // A GUID in the name keeps concurrent checks from sharing a file. The finally block
        // removes the file even when sanitizing or analysis throws.
        var path = Path.Combine(Path.GetTempPath(), "cyveria-" + Guid.NewGuid().ToString("N") + ".svg");
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // markup.
            File.WriteAllText(path, request.Svg ?? "", new UTF8Encoding(false));
            SvgProcessor.NormalizeAndSanitize(path, request.WidthMm, request.HeightMm, request.Host);
            // The text is read back after sanitizing, so OpenAsync uploads the sanitized form
            // rather than the client's raw SVG.
            sanitizedSvg = File.ReadAllText(path);
            var mode = request.Mode == "neon-flex" ? ProjectMode.Neon : ProjectMode.Box;
            // The selection is built from the request: always one object, sized by the request's
            // own width and height.
            var selection = new SelectionSnapshot { Count = 1, WidthMm = request.WidthMm, HeightMm = request.HeightMm, DocumentFileName = request.FileName ?? "" };
            var result = new PreflightCoordinator(ManufacturingRules.Load()).Analyze(path, selection, mode);
            // A blank request locale falls back to the stored locale.
            var locale = string.IsNullOrWhiteSpace(request.Locale) ? LocaleStore.Read() : request.Locale;
            var issues = result.Issues.Select(issue => new PreflightIssueAnswer(issue.Id, issue.Code,
                issue.Severity.ToString().ToLowerInvariant(), issue.MessageKey, Localizer.Get(locale, issue.MessageKey, issue.MessageValues),
                issue.Locations.Select(point => new PreflightLocation(point.X, point.Y)).ToList(), issue.GeometryRefs, issue.CanIgnore, issue.CanAutoFix));
            // Mode is echoed in canonical form, so a request mode such as "Box" or "" comes back
            // as "box".
            return new PreflightAnswer(result.CanSend, result.ErrorCount, result.WarningCount, mode == ProjectMode.Neon ? "neon-flex" : "box",
                result.PathCount, result.EndpointCount, result.TotalLengthMm, result.GeometryHash, issues.ToList());
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Blocks on the async call. If the start request throws, any earlier pending id is kept and no
    /// browser opens.
    /// </summary>
    public AuthorizationStart StartAuth(string? host, string? platform, string? arch)
    {
        var metadata = ClientMetadata.Create(host, platform, arch, LocaleStore.Read(), null);
        var start = SendAsync<AuthorizationStart>(HttpMethod.Post, "v1/auth/start", metadata, null).GetAwaiter().GetResult();
        _pendingRequestId = start.RequestId;
        OpenBrowser(start.AuthorizationUri);
        return start;
    }

    public async Task<AccountSnapshot> AccountAsync()
    {
        // A pending sign-in is finished here before the account is fetched.
        if (_pendingRequestId != null)
        {
            AccessGrant grant;
            try
            {
                grant = await SendAsync<AccessGrant>(HttpMethod.Post, "v1/auth/token", new { requestId = _pendingRequestId }, null);
            }
            catch (ApiException error) when (error.StatusCode == 428)
            {
                throw new UnauthorizedAccessException(error.ErrorCode);
            }
            // Expiry is taken from the local clock. For example, 3600 seconds means one hour after
            // this line runs.
            grant.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(grant.ExpiresInSeconds);
            Directory.CreateDirectory(Path.GetDirectoryName(_grantPath)!);
            await File.WriteAllTextAsync(_grantPath, JsonSerializer.Serialize(grant, Json));
            // Cleared only after the grant is on disk, so a failed write leaves the exchange to be
            // retried.
            _pendingRequestId = null;
        }
        return await SendAsync<AccountSnapshot>(HttpMethod.Get, "v1/account", null, RequireToken());
    }

    /// <summary>
    /// Order matters. A blocked check throws PREFLIGHT_BLOCKED before any network call.
    /// AccountAsync may finish a pending sign-in. PRO_REQUIRED is checked before the upload.
    /// </summary>
    public async Task<PluginOpenResult> OpenAsync(OpenRequest request)
    {
        var preflight = Analyze(request, out var sanitizedSvg);
        if (!preflight.CanSend) throw new InvalidOperationException("PREFLIGHT_BLOCKED");
        var account = await AccountAsync();
        if (!account.PluginAllowed) throw new InvalidOperationException("PRO_REQUIRED");
        // Architecture comes from the running process, not from the caller.
        var client = ClientMetadata.Create(request.Host, request.Platform, Architecture(), request.Locale ?? LocaleStore.Read(), null);
        var body = new { svg = sanitizedSvg, widthMm = request.WidthMm, heightMm = request.HeightMm, mode = preflight.Mode, fileName = request.FileName, client };
        var import = await SendAsync<PluginImportStart>(HttpMethod.Post, "v1/imports", body, RequireToken());
        if (request.OpenBrowser) OpenBrowser(import.ImportUrl);
        return new PluginOpenResult { Account = account, Import = import };
    }

    public async Task LogoutAsync()
    {
        // The server logout is attempted only while a grant file exists. The finally block deletes
        // the file even when that call fails; SendAsync may already have deleted it on a 401,
        // hence the second check.
        _pendingRequestId = null;
        try
        {
            if (File.Exists(_grantPath)) await SendAsync<object>(HttpMethod.Post, "v1/auth/logout", null, RequireToken());
        }
        finally
        {
            if (File.Exists(_grantPath)) File.Delete(_grantPath);
        }
    }

    private string RequireToken()
    {
        // The file is read on every call with no caching. A missing file or null token throws
        // AUTH_REQUIRED.
        var grant = File.Exists(_grantPath) ? JsonSerializer.Deserialize<AccessGrant>(File.ReadAllText(_grantPath), Json) : null;
        return grant?.AccessToken ?? throw new UnauthorizedAccessException("AUTH_REQUIRED");
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token)
    {
        // TrimEnd means a base URL with or without a trailing slash yields exactly one slash
        // before the relative path.
        var baseUrl = Environment.GetEnvironmentVariable("CYVERIA_API_URL") ?? throw new InvalidOperationException("CYVERIA_API_URL_REQUIRED");
        using var message = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + "/" + path);
        message.Headers.UserAgent.ParseAdd(PluginVersion.UserAgent);
        if (token != null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) message.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(message);
        var text = await response.Content.ReadAsStringAsync();
        // A 204 returns default, which is null for reference types; LogoutAsync relies on this
        // with object.
        if (response.IsSuccessStatusCode) return response.StatusCode == HttpStatusCode.NoContent ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
        string? code = null;
        // Reads the string property "error" from the JSON body. Any parse failure or missing
        // property leaves code null.
        try
        {
            code = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString();
        }
        catch (Exception) { }
        // A 401 discards the stored grant and becomes UnauthorizedAccessException. Every other
        // failure becomes ApiException with the numeric status.
        if (response.StatusCode != HttpStatusCode.Unauthorized) throw new ApiException((int)response.StatusCode, code);
        if (File.Exists(_grantPath)) File.Delete(_grantPath);
        throw new UnauthorizedAccessException(code ?? "AUTH_REQUIRED");
    }

    /// <summary>
    /// For example, X64 becomes "x64".
    /// </summary>
    private static string Architecture() => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// Shell execution hands the URL to the system's default handler. Any returned process handle
    /// is disposed at once.
    /// </summary>
    private static void OpenBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
