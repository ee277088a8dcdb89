/*
 * Each test gets a fresh temporary root that the installer writes into. Disposal ends any
 * companion started from that root, restores the working folder and deletes the root. The tests
 * drive the installer window, InstallerEngine.Install and the installed setup's quiet uninstall.
 * They then check files, registry values, the saved locale and the companion's local health
 * endpoint. Parallel runs are off because the tests share environment variables, the working
 * folder, the registry and one fixed port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using CYVERIA.Shared;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYVERIA.Illustrator.Setup.Tests
{
    // Runs the setup as Mono on Linux does: Program Files from ProgramW6432, the shared Adobe
    // folder under the working folder, the stand-in library preloaded (see the .csproj).
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Per-user key where install registers the companion under the value "CYVERIA Companion"
        /// and uninstall removes that value.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Machine-wide uninstall entry, read through the 64-bit registry view; install sets
        /// InstallLocation to the plugin home and uninstall deletes the whole key.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CYVERIAIllustratorPlugin";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from its own empty root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cyveria-setup-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _home;
        private readonly string _extension;

        public SetupTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "ProgramFiles"));
            Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(_root, "ProgramFiles"));
            Environment.CurrentDirectory = _root;
            _home = Path.Combine(_root, "ProgramFiles", "CYVERIA", "Illustrator Plugin");
            _extension = Path.Combine(_root, "Adobe", "CEP", "extensions", "com.cyveria.illustrator");
        }

        public void Dispose()
        {
            // pkill -f matches the full command line, so only companions started from this test's
            // home are ended; its exit code is ignored, so having none running is fine.
            Run("pkill", "-f \"" + Path.Combine(_home, "CYVERIA.Companion.exe") + "\"");
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_root, true);
        }

        [Fact]
        public void TheWindowListsDetectedIllustratorsAndFollowsTheLanguage()
        {
            var locale = Localizer.DetectSystemLocale();
            using (var form = new InstallerForm())
            {
                // With nothing to detect, the list is empty; StartsWith allows more text after the
                // localized message.
                Assert.Empty(All<ListBox>(form).Single().Items);
                Assert.Contains(All<Label>(form), label => label.Text.StartsWith(Localizer.Get(locale, "illustratorInstaller.none")));
            }

            var executable = Path.Combine(_root, "ProgramFiles", "Adobe", "Adobe Illustrator 2025", "Support Files", "Contents", "Windows", "Illustrator.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(executable));
            // An empty file at the expected path is enough for detection.
            File.WriteAllText(executable, "");
            using (var form = new InstallerForm())
            {
                Assert.Equal("Adobe Illustrator 2025", ((IllustratorInstallation)All<ListBox>(form).Single().Items.Cast<object>().Single()).DisplayName);
                Assert.NotNull(All<PictureBox>(form).Single().Image);
                var other = locale == "en" ? "de" : "en";
                // Combo box positions follow SupportedLocales order; selecting one retranslates
                // the title, heading and button at once.
                All<ComboBox>(form).Single().SelectedIndex = Localizer.SupportedLocales.IndexOf(other);
                Assert.Equal(Localizer.Get(other, "illustratorInstaller.windowTitle") + " · V1.01", form.Text);
                Assert.Contains(All<Label>(form), label => label.Text == Localizer.Get(other, "installer.title"));
                Assert.Equal(Localizer.Get(other, "illustratorInstaller.install"), All<Button>(form).Single().Text);
            }
        }

        [Fact]
        public void InstallPutsEverythingInPlaceAndStartsTheCompanion()
        {
            var illustrator = Path.Combine(_root, "Illustrator");
            // A copy of sleep gives a running process named Illustrator for 60 seconds.
            File.Copy("/bin/sleep", illustrator);
            Run("chmod", "+x \"" + illustrator + "\"");
            using (var running = Process.Start(illustrator, "60"))
            {
                // While it runs, Install throws, with the localized illustratorInstaller.close
                // text as the message.
                var refused = Assert.Throws<InvalidOperationException>(() => InstallerEngine.Install("en"));
                Assert.Equal(Localizer.Get("en", "illustratorInstaller.close"), refused.Message);
                running.Kill();
                running.WaitForExit();
            }

            // An extension manager that outlasts its two minutes leaves the install to the extraction.
            var exman = Path.Combine(_root, "Adobe", "CEP", "ExManCmd.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exman));
            File.WriteAllText(exman, "#!/bin/sh\nsleep 130\n");
            Run("chmod", "+x \"" + exman + "\"");
            // French, so the LocaleStore check below proves the passed locale is saved.
            InstallerEngine.Install("fr");
            // Removed so the second Install below does not wait two more minutes.
            File.Delete(exman);
            var companion = Path.Combine(_home, "CYVERIA.Companion.exe");
            Assert.True(File.Exists(Path.Combine(_home, "CYVERIA-Illustrator.zxp")) && File.Exists(Path.Combine(_home, "CYVERIA-Illustrator-Windows-Setup.exe")));
            Assert.True(File.Exists(Path.Combine(_extension, "CSXS", "manifest.xml")));
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Equal("\"" + companion + "\"", run.GetValue("CYVERIA Companion"));
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var entry = root.OpenSubKey(UninstallKey)) Assert.Equal(_home, entry.GetValue("InstallLocation"));
            Assert.Equal("fr", LocaleStore.Read());
            Assert.Contains("\"status\":\"ok\"", Health());

            using (var previous = Companion(companion))
            {
                // A second install must end the companion started by the first and bring up a new
                // one that answers again.
                InstallerEngine.Install("fr");
                Assert.True(previous.HasExited);
            }
            Assert.Contains("\"status\":\"ok\"", Health());
        }

        [Fact]
        public void UninstallRemovesTheRegistrationAndDelaysTheFileDeletes()
        {
            InstallerEngine.Install("en");
            // Waits for the companion before looking it up, since Companion needs exactly one
            // matching process.
            Health();
            var companion = Path.Combine(_home, "CYVERIA.Companion.exe");
            var running = Companion(companion);
            var setup = Path.Combine(_home, "CYVERIA-Illustrator-Windows-Setup.exe");
            var log = Path.Combine(_root, "movefileex.log");
            // UseShellExecute must be false for EnvironmentVariables to reach the child process.
            var info = new ProcessStartInfo("mono", "\"" + setup + "\" /uninstall /quiet") { UseShellExecute = false };
            // The log gets one line per deferred file move, with path and flags separated by a
            // tab.
            info.EnvironmentVariables["CYVERIA_MOVEFILE_LOG"] = log;
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            Assert.False(Directory.Exists(_extension));
            Assert.True(running.HasExited);
            // The companion and package go at once; only the setup and home folder are left for
            // later.
            Assert.False(File.Exists(companion) || File.Exists(Path.Combine(_home, "CYVERIA-Illustrator.zxp")));
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(run.GetValue("CYVERIA Companion"));
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) Assert.Null(root.OpenSubKey(UninstallKey));
            // Exactly two deferrals, setup before home, each with flag 4, the MoveFileEx
            // delay-until-reboot flag.
            Assert.Equal(new[] { setup + "\t4", _home + "\t4" }, File.ReadAllLines(log));
        }

        private static string Health()
        {
            // Failed attempts 0 to 99 sleep 200 ms and retry, about 20 seconds in all; the failure
            // on attempt 100 is no longer caught and fails the test.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new WebClient()) return client.DownloadString("http://127.0.0.1:39483/health");
                }
                catch (WebException) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static Process Companion(string path)
        {
            // Single throws when no process, or more than one, runs from exactly this path.
            return Process.GetProcessesByName("CYVERIA.Companion").Single(process => process.MainModule.FileName == path);
        }

        /// <summary>
        /// Depth-first over all nested controls, so controls inside panels are found too.
        /// </summary>
        private static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                if (control is T match) yield return match;
                foreach (var child in All<T>(control)) yield return child;
            }
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) process.WaitForExit();
        }
    }
}
