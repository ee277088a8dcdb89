/*
 * Runs the companion until Ctrl+C or until a task ends. A loopback bridge server is built around
 * one shared CompanionService and the bridge key, and on systems other than Windows a Corel
 * watcher runs beside it on the same service. Both tasks share one cancellation token.
 */
using System.Security.Cryptography;
using CYVERIA.Shared;

namespace CYVERIA.Companion;

internal static class Program
{
    private static async Task Main()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Stops the runtime from ending the process at once, so the token can cancel the
            // running tasks.
            e.Cancel = true;
            stop.Cancel();
        };
        var service = new CompanionService();
        var tasks = new List<Task> { new LoopbackServer(service, BridgeKey()).RunAsync(stop.Token) };
        if (!OperatingSystem.IsWindows()) tasks.Add(new CorelMacWatcher(service).RunAsync(stop.Token));
        try
        {
            // The outer await yields whichever task finished first, and the inner await rethrows
            // its exception; a cancellation from Ctrl+C is swallowed.
            await await Task.WhenAny(tasks);
        }
        catch (OperationCanceledException) { }
    }

    // The host plug-ins read this key beside locale.txt and send it as X-CYVERIA-Client-Key.
    private static string BridgeKey()
    {
        var path = Path.Combine(Path.GetDirectoryName(LocaleStore.GetPath())!, "bridge.key");
        // Reuses the stored key, trimmed so a trailing newline does not change it.
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // 32 random bytes become 64 lowercase hex characters.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(path, key);
        return key;
    }
}
