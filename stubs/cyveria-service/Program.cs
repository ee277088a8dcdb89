// Stand-in for the CYVERIA web service: the sign-in, account and import calls that the
// companion makes, kept in memory. Usage: cyveria-service PORT (binds 127.0.0.1:PORT).
// Visiting /authorize/{requestId} is the user confirming the sign-in in the browser.
// Every sign-in's account is the unpaid one (tier and state "free", pluginAllowed false), and
// stays so unless a test calls POST /test/pro with that sign-in's token: then it is PRO.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder().Build();
var requests = new ConcurrentDictionary<string, bool>();
var tokens = new ConcurrentDictionary<string, bool>();
var imports = new ConcurrentDictionary<string, string>();
string Origin(HttpRequest request) => request.Scheme + "://" + request.Host;
string? Token(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
    return tokens.ContainsKey(token) ? token : null;
}
IResult Unauthorized() => Results.Json(new { error = "INVALID_TOKEN" }, statusCode: 401);

app.MapPost("/v1/auth/start", (HttpRequest request, JsonElement client) =>
{
    var requestId = Guid.NewGuid().ToString("N");
    requests[requestId] = false;
    return Results.Json(new { requestId, authorizationUri = Origin(request) + "/authorize/" + requestId, expiresInSeconds = 600 });
});
app.MapGet("/authorize/{requestId}", (string requestId) =>
    requests.TryUpdate(requestId, true, false) ? Results.Text("CYVERIA: signed in. You can close this window.") : Results.NotFound());
app.MapPost("/v1/auth/token", (JsonElement body) =>
{
    var requestId = body.TryGetProperty("requestId", out var value) ? value.GetString() ?? "" : "";
    if (!requests.TryGetValue(requestId, out var confirmed)) return Results.Json(new { error = "INVALID_REQUEST" }, statusCode: 400);
    if (!confirmed) return Results.Json(new { error = "AUTHORIZATION_PENDING" }, statusCode: 428);
    requests.TryRemove(requestId, out _);
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[accessToken] = false;
    return Results.Json(new { accessToken, refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), expiresInSeconds = 3600 });
});
app.MapGet("/v1/account", (HttpRequest request) =>
{
    var token = Token(request);
    if (token == null) return Unauthorized();
    var pro = tokens[token];
    return Results.Json(new
    {
        name = "CYVERIA user",
        email = "user@cyveria.test",
        tier = pro ? "pro" : "free",
        state = pro ? "active" : "free",
        pluginAllowed = pro,
        plansUrl = Origin(request) + "/plans"
    });
});
app.MapPost("/test/pro", (HttpRequest request) =>
{
    var token = Token(request);
    if (token == null) return Unauthorized();
    tokens[token] = true;
    return Results.NoContent();
});
app.MapPost("/v1/imports", (HttpRequest request, JsonElement body) =>
{
    if (Token(request) == null) return Unauthorized();
    var svg = body.TryGetProperty("svg", out var value) ? value.GetString() ?? "" : "";
    if (svg.Length == 0) return Results.Json(new { error = "SVG_REQUIRED" }, statusCode: 400);
    var id = Guid.NewGuid().ToString("N");
    imports[id] = svg;
    var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(svg))).ToLowerInvariant();
    return Results.Json(new { importUrl = Origin(request) + "/imports/" + id, sha256, expiresInSeconds = 900 });
});
app.MapGet("/imports/{id}", (string id) =>
    imports.TryGetValue(id, out var svg) ? Results.Text(svg, "image/svg+xml") : Results.NotFound());
app.MapPost("/v1/auth/logout", (HttpRequest request) =>
{
    var token = Token(request);
    if (token == null) return Unauthorized();
    tokens.TryRemove(token, out _);
    return Results.NoContent();
});

app.Run("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080"));
