/*
 * Watches a fallback bridge inbox, plus one inbox per CorelDRAW Graphics Suite folder, for files
 * named cyveria-*.svg, polling every 500 ms until cancellation. Each new or rewritten file is read
 * and sized through SvgDimensions, then turned into an OpenRequest and analyzed by
 * CompanionService. The result is written to the outbox both as JSON and as a marks script. When
 * the result allows sending, the request is opened; an authorization failure starts sign-in and
 * retries the open for a limited time. Failures other than cancellation are logged by exception
 * type name, and polling continues.
 */
using System.Text;
using System.Text.Json;

namespace CYVERIA.Companion;

internal sealed class CorelMacWatcher
{
    private readonly CompanionService _service;
    private readonly string _root;
    /// <summary>
    /// Holds the last UTC write time processed for each file path, compared case-insensitively. The
    /// time is stored before processing, so a file that fails is only tried again after it is
    /// rewritten.
    /// </summary>
    private readonly Dictionary<string, DateTime> _seen = new(StringComparer.OrdinalIgnoreCase);

    public CorelMacWatcher(CompanionService service)
    {
        _service = service;
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library",
            "Application Support",
            "CYVERIA",
            "Bridge"
        );
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var fallbackInbox = Path.Combine(_root, "inbox");
        var outbox = Path.Combine(_root, "outbox");
        // Both folders must exist before the loop: EnumerateFiles on a missing directory throws,
        // and that throw is outside the per-file try.
        Directory.CreateDirectory(fallbackInbox);
        Directory.CreateDirectory(outbox);
        while (!cancellationToken.IsCancellationRequested)
        {
            // The fallback inbox is yielded first, then each Corel version's inbox.
            foreach (var inbox in EnumerateInboxes(fallbackInbox))
            foreach (var path in Directory.EnumerateFiles(inbox, "cyveria-*.svg"))
            {
                var time = File.GetLastWriteTimeUtc(path);
                if (_seen.TryGetValue(path, out var previous) && time <= previous)
                {
                    continue;
                }
                _seen[path] = time;
                try
                {
                    // Waits 250 ms before reading, so a file that is still being written has time
                    // to settle.
                    await Task.Delay(250, cancellationToken);
                    var svg = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken);
                    var (width, height) = SvgDimensions.Read(svg);
                    var fileName = Path.GetFileName(path);
                    // For example, cyveria-neon-sign.svg gives "neon-flex", while
                    // cyveria-panel.svg gives "box".
                    var mode = fileName.Contains("neon", StringComparison.OrdinalIgnoreCase) ? "neon-flex" : "box";
                    var request = new OpenRequest
                    {
                        Svg = svg,
                        WidthMm = width,
                        HeightMm = height,
                        Mode = mode,
                        Host = "coreldraw",
                        Platform = "macos",
                        FileName = "coreldraw-selection.svg",
                        Locale = ReadLocale(),
                        OpenBrowser = true
                    };
                    var result = _service.Analyze(request);
                    // Writes latest-box.json or latest-neon.json, replacing the previous one, as
                    // camelCase JSON in UTF-8 without a byte order mark.
                    await File.WriteAllTextAsync(
                        Path.Combine(outbox, "latest-" + (mode == "box" ? "box" : "neon") + ".json"),
                        JsonSerializer.Serialize(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true }),
                        new UTF8Encoding(false),
                        cancellationToken
                    );
                    // The marks script is rewritten for every processed file, whether or not
                    // CanSend is true.
                    CorelMarksScript.Write(result, Path.Combine(outbox, "CYVERIA Apply Preflight Marks.js"));
                    if (result.CanSend)
                    {
                        try
                        {
                            await _service.OpenAsync(request);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // The architecture is lower-cased, so Arm64 becomes "arm64".
                            _service.StartAuth("coreldraw", "macos", System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
                            // Makes up to 120 tries 5 seconds apart, about ten minutes. Each try
                            // refreshes the account and then reopens the request. A
                            // still-unauthorized try is ignored, and the loop stops at the first
                            // success.
                            for (var attempt = 0; attempt < 120 && !cancellationToken.IsCancellationRequested; attempt++)
                            {
                                await Task.Delay(5000, cancellationToken);
                                try
                                {
                                    await _service.AccountAsync();
                                    await _service.OpenAsync(request);
                                    break;
                                }
                                catch (UnauthorizedAccessException)
                                {
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception caught)
                {
                    // Only the exception type name is logged, not its message.
                    WriteLog("corel-watch error=" + caught.GetType().Name);
                }
            }
            await Task.Delay(500, cancellationToken);
        }
    }

    /// <summary>
    /// Runs lazily, creating the inbox folder inside each matching Corel version folder as it is
    /// yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateInboxes(string fallback)
    {
        yield return fallback;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Corel");
        if (!Directory.Exists(root)) yield break;
        foreach (var version in Directory.EnumerateDirectories(root, "CorelDRAW Graphics Suite *"))
        {
            var inbox = Path.Combine(version, "Draw", "CYVERIA", "inbox");
            Directory.CreateDirectory(inbox);
            yield return inbox;
        }
    }

    /// <summary>
    /// Returns the trimmed, lower-cased contents of locale.txt when they are one of the eight
    /// listed codes; otherwise, or on any error, it returns "es". For example, " EN\n" gives "en"
    /// and "en-US" gives "es".
    /// </summary>
    private static string ReadLocale()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                "CYVERIA",
                "locale.txt"
            );
            var value = File.Exists(path) ? File.ReadAllText(path).Trim().ToLowerInvariant() : "es";
            return new[] { "es", "en", "pt", "de", "fr", "it", "ru", "zh" }.Contains(value) ? value : "es";
        }
        catch
        {
            return "es";
        }
    }

    /// <summary>
    /// Appends a line with an ISO 8601 round-trip UTC timestamp. Any failure is swallowed, so
    /// logging cannot interrupt the watcher.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "CYVERIA");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "companion.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }
}
