/*
 * End-to-end tests against the companion process the shared fixture starts. They cover the bridge
 * key and /health, box and neon-flex preflight, sign-in through the browser stub, /v1/open gated
 * by account tier and preflight, logout removing the stored grant, and the Corel watcher's inbox
 * and outbox folders. All tests share one companion and one account, so each sets the sign-in
 * state it needs with logout or SignInAsync first.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace CYVERIA.Companion.Tests;

[Collection("companion")]
public sealed class CompanionJobTests(CompanionFixture companion)
{
    /// <summary>
    /// Width, height and viewBox agree at 100 by 80, so one user unit is one millimetre; OpenPath
    /// adds a two-point open path from (70,10) to (90,10).
    /// </summary>
    private const string Clean = "<svg xmlns='http://www.w3.org/2000/svg' width='100mm' height='80mm' viewBox='0 0 100 80'><rect x='10' y='10' width='50' height='40'/></svg>";
    private const string OpenPath = "<svg xmlns='http://www.w3.org/2000/svg' width='100mm' height='80mm' viewBox='0 0 100 80'><rect x='10' y='10' width='50' height='40'/><path d='M70 10 L90 10'/></svg>";

    /// <summary>
    /// Every request claims a 100 by 80 mm design whatever the SVG says, and openBrowser defaults
    /// to false.
    /// </summary>
    private static object Design(string svg, string mode = "box", bool openBrowser = false) =>
        new { svg, widthMm = 100, heightMm = 80, mode, host = "illustrator", platform = "windows", fileName = "design.svg", locale = "en", openBrowser };

    private static string[] Codes(JsonElement answer) =>
        answer.GetProperty("issues").EnumerateArray().Select(issue => issue.GetProperty("code").GetString()!).ToArray();

    [Fact]
    public async Task StartWritesTheBridgeKeyAndAnswersHealth()
    {
        // 64 lowercase hex characters, the form Program writes from 32 random bytes.
        Assert.Matches("^[0-9a-f]{64}$", companion.Key);
        // /health answers without the client key.
        var (status, health) = await companion.SendAsync(HttpMethod.Get, "/health", withKey: false);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", health.GetProperty("status").GetString());
    }

    [Fact]
    public async Task BoxPreflightFlagsOpenPathsAndLeavesRingHolesAlone()
    {
        var (status, open) = await companion.SendAsync(HttpMethod.Post, "/v1/preflight", Design(OpenPath));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(open.GetProperty("canSend").GetBoolean());
        var issue = open.GetProperty("issues").EnumerateArray().Single();
        Assert.Equal(("OPEN_PATH_BOX", "error", "Open curve"), (issue.GetProperty("code").GetString(), issue.GetProperty("severity").GetString(), issue.GetProperty("message").GetString()));
        // The issue is located at the open path's first point, x = 70 mm.
        Assert.Equal(70, issue.GetProperty("locations")[0].GetProperty("xMm").GetDouble());

        // An evenodd path with a 40 mm square and a 20 mm square inside it, plus a separate
        // square. Each subpath counts, giving 3 paths, and the inner square is taken as a hole
        // rather than an issue.
        var ring = "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 80'><path fill-rule='evenodd' d='M10 10 H50 V50 H10 Z M20 20 H40 V40 H20 Z'/><rect x='60' y='10' width='30' height='30'/></svg>";
        var (_, rings) = await companion.SendAsync(HttpMethod.Post, "/v1/preflight", Design(ring));
        Assert.True(rings.GetProperty("canSend").GetBoolean());
        Assert.Empty(Codes(rings));
        Assert.Equal(3, rings.GetProperty("pathCount").GetInt32());

        // Without the key the companion answers 403 even for a clean design.
        var (forbidden, _) = await companion.SendAsync(HttpMethod.Post, "/v1/preflight", Design(Clean), withKey: false);
        Assert.Equal(HttpStatusCode.Forbidden, forbidden);
    }

    [Fact]
    public async Task NeonPreflightChecksRadiusAndSpacing()
    {
        string Svg(string body) => "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 80'>" + body + "</svg>";
        // A closed circle of radius 30 has no endpoints and a length of 2π·30 ≈ 188.5, which opens
        // the summary text.
        var (_, wide) = await companion.SendAsync(HttpMethod.Post, "/v1/preflight", Design(Svg("<circle cx='50' cy='40' r='30'/>"), "neon-flex"));
        Assert.Equal(["NEON_SUMMARY"], Codes(wide));
        Assert.Equal("neon-flex", wide.GetProperty("mode").GetString());
        Assert.StartsWith("1 paths · 0 endpoints · 188.5", wide.GetProperty("issues")[0].GetProperty("message").GetString());

        // Radius 4 is tight enough to raise NEON_RADIUS.
        var (_, tight) = await companion.SendAsync(HttpMethod.Post, "/v1/preflight", Design(Svg("<circle cx='50' cy='40' r='4'/>"), "neon-flex"));
        Assert.Contains("NEON_RADIUS", Codes(tight));

        var (_, close) = await companion.SendAsync(HttpMethod.Post, "/v1/preflight", Design(Svg("<line x1='10' y1='10' x2='90' y2='10'/><line x1='10' y1='13' x2='90' y2='13'/>"), "neon-flex"));
        var spacing = close.GetProperty("issues").EnumerateArray().Single(issue => issue.GetProperty("code").GetString() == "NEON_SPACING");
        Assert.Equal("Paths are too close: 3 mm; physical minimum 6 mm.", spacing.GetProperty("message").GetString());
        Assert.Equal(4, close.GetProperty("endpointCount").GetInt32());
    }

    [Fact]
    public async Task SignInGoesThroughTheBrowser()
    {
        // Logs out first because other tests in the collection may have left the account signed
        // in.
        await companion.SendAsync(HttpMethod.Post, "/v1/logout");
        var (before, _) = await companion.SendAsync(HttpMethod.Get, "/v1/account");
        Assert.Equal(HttpStatusCode.Unauthorized, before);

        await companion.SignInAsync();
        var (after, account) = await companion.SendAsync(HttpMethod.Get, "/v1/account");
        Assert.Equal(HttpStatusCode.OK, after);
        // A fresh account is free and not allowed the plug-in.
        Assert.Equal(("free", "free", false), (account.GetProperty("tier").GetString(), account.GetProperty("state").GetString(), account.GetProperty("pluginAllowed").GetBoolean()));
    }

    [Fact]
    public async Task OpenSendsCleanSanitizedDesignsOfProAccountsOnly()
    {
        // The design has a script element, an onclick attribute and no width; the test checks that
        // the served import lacks both and carries width 100mm from the request.
        const string unsafeDesign = "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 80'><script>alert(1)</script><rect onclick='alert(2)' x='10' y='10' width='50' height='40'/></svg>";
        await companion.SignInAsync();
        var browsed = companion.BrowserLog().Length;
        // A free account gets 400 PRO_REQUIRED, and the unchanged browser log length shows nothing
        // was opened.
        var (unpaid, refused) = await companion.SendAsync(HttpMethod.Post, "/v1/open", Design(unsafeDesign, openBrowser: true));
        Assert.Equal((HttpStatusCode.BadRequest, "PRO_REQUIRED"), (unpaid, refused.GetProperty("error").GetString()));
        Assert.Equal(browsed, companion.BrowserLog().Length);

        await companion.MakeProAsync();
        var (status, opened) = await companion.SendAsync(HttpMethod.Post, "/v1/open", Design(unsafeDesign, openBrowser: true));
        Assert.Equal(HttpStatusCode.OK, status);
        var importUrl = opened.GetProperty("import").GetProperty("importUrl").GetString()!;
        var sent = await new HttpClient().GetStringAsync(importUrl);
        Assert.DoesNotContain("script", sent);
        Assert.DoesNotContain("onclick", sent);
        Assert.Contains("width=\"100mm\"", sent);
        await CompanionFixture.WaitUntilAsync(() => companion.BrowserLog().Contains(importUrl));

        // Even for a PRO account a blocking preflight error gives 422, and a signed-out call gives
        // 401.
        var (blocked, error) = await companion.SendAsync(HttpMethod.Post, "/v1/open", Design(OpenPath));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "PREFLIGHT_BLOCKED"), (blocked, error.GetProperty("error").GetString()));

        await companion.SendAsync(HttpMethod.Post, "/v1/logout");
        var (signedOut, _) = await companion.SendAsync(HttpMethod.Post, "/v1/open", Design(Clean));
        Assert.Equal(HttpStatusCode.Unauthorized, signedOut);
    }

    [Fact]
    public async Task LogoutForgetsTheGrant()
    {
        await companion.SignInAsync();
        // Sign-in leaves exactly one grant.json, and logout reports deleted and removes it.
        Assert.Single(Directory.GetFiles(companion.Home, "grant.json", SearchOption.AllDirectories));
        var (status, body) = await companion.SendAsync(HttpMethod.Post, "/v1/logout");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("deleted").GetBoolean());
        var (account, _) = await companion.SendAsync(HttpMethod.Get, "/v1/account");
        Assert.Equal(HttpStatusCode.Unauthorized, account);
        Assert.Empty(Directory.GetFiles(companion.Home, "grant.json", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task WatcherAnswersCorelOnMacAndOpensCleanDesigns()
    {
        await companion.SendAsync(HttpMethod.Post, "/v1/logout");
        // The watcher runs only off Windows and works under Home's Library/Application
        // Support/CYVERIA/Bridge; the test writes into inbox assuming the watcher created it.
        var bridge = Path.Combine(companion.Home, "Library", "Application Support", "CYVERIA", "Bridge");
        await File.WriteAllTextAsync(Path.Combine(bridge, "inbox", "cyveria-box-1.svg"), OpenPath.Replace("<svg ", "<svg stroke-width='1' "));
        var marks = Path.Combine(bridge, "outbox", "CYVERIA Apply Preflight Marks.js");
        // The marks script is the last output awaited; latest-box.json holds the preflight answer
        // in the same shape as /v1/preflight.
        await CompanionFixture.WaitUntilAsync(() => File.Exists(marks));
        using var latest = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(bridge, "outbox", "latest-box.json")));
        Assert.Equal(["OPEN_PATH_BOX"], Codes(latest.RootElement));
        var ellipses = (await File.ReadAllLinesAsync(marks)).Where(line => line.Contains("CreateEllipse2")).ToArray();
        // One 2 by 2 ellipse per open-path endpoint, (70,10) and (90,10), each wrapped in
        // try/catch.
        Assert.Equal(["try{layer.CreateEllipse2(70,10,2,2);}catch(e){}", "try{layer.CreateEllipse2(90,10,2,2);}catch(e){}"], ellipses);

        var browsed = companion.BrowserLog().Length;
        // Signed out, a clean file makes the companion start a browser sign-in and store a grant;
        // the free account still cannot open, which is logged as an InvalidOperationException and
        // leaves no imports URL in the browser log.
        await File.WriteAllTextAsync(Path.Combine(bridge, "inbox", "cyveria-box-2.svg"), Clean);
        await CompanionFixture.WaitUntilAsync(() => Directory.GetFiles(companion.Home, "grant.json", SearchOption.AllDirectories).Length == 1, 30);
        Assert.Contains(companion.BrowserLog().Skip(browsed), url => url.Contains("/authorize/"));
        var log = Path.Combine(companion.Home, "Library", "Logs", "CYVERIA", "companion.log");
        await CompanionFixture.WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("corel-watch error=InvalidOperationException"));
        Assert.DoesNotContain(companion.BrowserLog().Skip(browsed), url => url.Contains("/imports/"));

        await companion.MakeProAsync();
        // After the upgrade, the next clean file ends with an imports URL in the browser log.
        await File.WriteAllTextAsync(Path.Combine(bridge, "inbox", "cyveria-box-3.svg"), Clean);
        await CompanionFixture.WaitUntilAsync(() => companion.BrowserLog().Skip(browsed).Any(url => url.Contains("/imports/")));
    }
}
