using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace CYVERIA.Companion.Tests;

// Starts the companion as the README does (its own home folder, the web-service stand-in,
// the browser stand-in first on PATH) and talks to it over the loopback bridge.
public sealed class CompanionFixture : IDisposable
{
    private readonly Process _service;
    private readonly Process _companion;
    private readonly HttpClient _http = new() { BaseAddress = new Uri("http://127.0.0.1:39483") };
    private readonly string _serviceUrl;

    public CompanionFixture()
    {
        Home = Directory.CreateTempSubdirectory("cyveria-home-").FullName;
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _serviceUrl = "http://127.0.0.1:" + port;
        _service = Start("cyveria-service.dll", port.ToString());
        // Walks up from the test output folder, trimming a trailing slash so each GetDirectoryName
        // step moves one level, until a folder holding stubs/browser is found.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "browser"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        _companion = Start("CYVERIA.Companion.dll", "", info =>
        {
            info.Environment["HOME"] = Home;
            // With XDG_DATA_HOME gone and HOME pointing at the temp folder, the companion's files
            // land under Home, where the constructor and tests search for bridge.key and
            // grant.json.
            info.Environment.Remove("XDG_DATA_HOME");
            info.Environment["CYVERIA_API_URL"] = "http://127.0.0.1:" + port;
            info.Environment["CYVERIA_BROWSER_LOG"] = Path.Combine(Home, "browser.log");
            // The stub folder is put first with the POSIX ':' separator so the companion finds the
            // stub before any real browser; the stub's URLs end up in browser.log.
            info.Environment["PATH"] = Path.Combine(stubs, "stubs", "browser") + ":" + info.Environment["PATH"];
        });
        for (var attempt = 0; attempt < 100 && !(Answers("http://127.0.0.1:" + port + "/v1/account") && Answers("/health")); attempt++) Thread.Sleep(200);
        // Single throws unless exactly one bridge.key exists anywhere under Home.
        Key = File.ReadAllText(Directory.GetFiles(Home, "bridge.key", SearchOption.AllDirectories).Single());
    }

    public string Home { get; }
    public string Key { get; }

    public string[] BrowserLog() =>
        File.Exists(Path.Combine(Home, "browser.log")) ? File.ReadAllLines(Path.Combine(Home, "browser.log")) : [];

    /// <summary>
    /// Returns the status and a cloned root element, so the element stays usable without its
    /// document; an empty reply yields a default JsonElement.
    /// </summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, object? body = null, bool withKey = true)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-CYVERIA-Client", "cyveria-host-v1");
        // Passing withKey false lets tests check that the companion refuses requests without the
        // key.
        if (withKey) request.Headers.Add("X-CYVERIA-Client-Key", Key);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public async Task SignInAsync()
    {
        // Signs out first so the flow starts from a fresh grant whatever earlier tests left
        // behind.
        await SendAsync(HttpMethod.Post, "/v1/logout");
        var (status, start) = await SendAsync(HttpMethod.Post, "/v1/auth/start", new { host = "illustrator", platform = "linux", arch = "x64" });
        Assert.Equal(HttpStatusCode.Accepted, status);
        // Waiting for the authorization URI in the stub's log shows the companion opened it in the
        // browser; only then is /v1/account expected to answer 200.
        await WaitUntilAsync(() => BrowserLog().Contains(start.GetProperty("authorizationUri").GetString()));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "/v1/account")).Status);
    }

    // The test's own call on the web-service stand-in that makes the signed-in account PRO.
    public async Task MakeProAsync()
    {
        using var grant = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Home, "grant.json", SearchOption.AllDirectories).Single()));
        using var request = new HttpRequestMessage(HttpMethod.Post, _serviceUrl + "/test/pro");
        request.Headers.Authorization = new("Bearer", grant.RootElement.GetProperty("accessToken").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await _http.SendAsync(request)).StatusCode);
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        // Polls every 100 ms, so 20 seconds gives 200 checks; the final assertion re-checks so a
        // timeout fails the test.
        for (var attempt = 0; attempt < seconds * 10 && !condition(); attempt++) await Task.Delay(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // Kill(true) ends each whole process tree; the companion stops before the service it
        // calls.
        foreach (var process in new[] { _companion, _service })
        {
            process.Kill(true);
            process.WaitForExit();
        }
        Directory.Delete(Home, true);
    }

    private bool Answers(string url)
    {
        try
        {
            // Any HTTP status counts as answering; connection failures surface from .Result as
            // AggregateException and mean not yet started.
            return _http.GetAsync(url).Result.StatusCode != 0;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    private static Process Start(string dll, string arguments, Action<ProcessStartInfo>? configure = null)
    {
        // The test host sets DOTNET_HOST_PATH to the running dotnet; otherwise "dotnet" from PATH
        // starts the dll from the test output folder.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(AppContext.BaseDirectory, dll) + " " + arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        configure?.Invoke(info);
        var process = Process.Start(info)!;
        // Redirected output is drained asynchronously with empty handlers so full pipes cannot
        // block the child.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}

/// <summary>
/// xUnit builds one CompanionFixture for every class in the "companion" collection and runs those
/// tests one at a time, so they share one companion process and its account state.
/// </summary>
[CollectionDefinition("companion")]
public sealed class CompanionCollection : ICollectionFixture<CompanionFixture>;
