/*
 * Installs and removes an Illustrator plugin on Windows from payloads embedded in this executable.
 * Main either uninstalls, when given /uninstall, or shows InstallerForm, which lists installations
 * found by IllustratorDetector and passes the chosen locale to InstallerEngine.Install. Install
 * refuses to run while Illustrator is open and stops any running companion. It writes the
 * companion and the extension package into the install folder, then installs the package through
 * ExManCmd or by unpacking it into the shared CEP extensions folder. Finally it copies itself
 * there as the uninstaller, registers autostart and an uninstall entry, and launches the
 * companion, and Uninstall undoes these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CYVERIA.Shared;
using Microsoft.Win32;

namespace CYVERIA.Illustrator.Setup
{
    /// <summary>
    /// One detected installation; the form's list box shows each item through ToString, as name
    /// plus version.
    /// </summary>
    internal sealed class IllustratorInstallation
    {
        public string DisplayName { get; set; }
        public string ExecutablePath { get; set; }
        public string Version { get; set; }
        public override string ToString() { return DisplayName + " (" + Version + ")"; }
    }

    internal static class IllustratorDetector
    {
        /// <summary>
        /// Scans every Program Files root for "Adobe\Adobe Illustrator *" folders and returns one
        /// entry per distinct executable, newest version first.
        /// </summary>
        public static IList<IllustratorInstallation> Detect()
        {
            var results = new List<IllustratorInstallation>();
            foreach (var root in ProgramFileRoots())
            {
                var adobe = Path.Combine(root, "Adobe");
                if (!Directory.Exists(adobe)) continue;
                foreach (var directory in Directory.EnumerateDirectories(adobe, "Adobe Illustrator *", SearchOption.TopDirectoryOnly))
                {
                    // Checks the nested Support Files\Contents\Windows layout first and falls back
                    // to Illustrator.exe directly in the folder; a folder with neither is skipped.
                    var executable = Path.Combine(new[] { directory, "Support Files", "Contents", "Windows", "Illustrator.exe" });
                    if (!File.Exists(executable)) executable = Path.Combine(directory, "Illustrator.exe");
                    // An executable already recorded, compared ignoring case, is not added again.
                    if (!File.Exists(executable) || results.Any(item => string.Equals(item.ExecutablePath, executable, StringComparison.OrdinalIgnoreCase))) continue;
                    var version = FileVersionInfo.GetVersionInfo(executable);
                    // The version falls back from FileVersion to ProductVersion to "unknown", so
                    // the list never shows an empty version.
                    results.Add(new IllustratorInstallation { DisplayName = new DirectoryInfo(directory).Name, ExecutablePath = executable, Version = version.FileVersion ?? version.ProductVersion ?? "unknown" });
                }
            }
            // Versions are ordered as strings with ordinal comparison, character by character
            // rather than numerically.
            return results.OrderByDescending(item => item.Version, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// True when any process named Illustrator exists, whatever its path.
        /// </summary>
        public static bool IsRunning() { return Process.GetProcessesByName("Illustrator").Length > 0; }

        /// <summary>
        /// Yields each existing Program Files root once. ProgramW6432 comes first so that a 32-bit
        /// process, whose ProgramFiles folder maps to the x86 one, still sees the 64-bit folder.
        /// HashSet.Add returns false for a repeat, which drops duplicates case-insensitively.
        /// </summary>
        private static IEnumerable<string> ProgramFileRoots()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value) && roots.Add(value)) yield return value;
            }
        }
    }

    internal static class InstallerEngine
    {
        /// <summary>
        /// Used both as the ExManCmd --remove argument and as the folder name under the CEP
        /// extensions directory.
        /// </summary>
        private const string ExtensionId = "com.cyveria.illustrator";
        /// <summary>
        /// Machine-wide uninstall entry, opened through an explicit registry view so that a 32-bit
        /// process does not land in the WOW6432Node copy.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CYVERIAIllustratorPlugin";
        /// <summary>
        /// Per-user Run key; its value starts the companion at logon.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "CYVERIA Companion";

        public static void Install(string locale)
        {
            if (IllustratorDetector.IsRunning()) throw new InvalidOperationException(Localizer.Get(locale, "illustratorInstaller.close"));
            var home = InstallHome();
            Directory.CreateDirectory(home);
            var companion = Path.Combine(home, "CYVERIA.Companion.exe");
            var zxp = Path.Combine(home, "CYVERIA-Illustrator.zxp");
            // The companion is stopped before its executable is overwritten, because Windows locks
            // the file of a running executable.
            StopCompanion(companion);
            ExtractResource("CYVERIA.Illustrator.Setup.Payload.CYVERIA.Companion.exe", companion);
            ExtractResource("CYVERIA.Illustrator.Setup.Payload.CYVERIA-Illustrator.zxp", zxp);
            // ExManCmd is tried first; when it is missing, fails or times out, the package is
            // unpacked by hand.
            if (!TryInstallWithExMan(zxp)) ExtractSignedExtension(zxp, ExtensionPath());
            var setup = Path.Combine(home, "CYVERIA-Illustrator-Windows-Setup.exe");
            var current = Assembly.GetExecutingAssembly().Location;
            // The copy is skipped when this process already runs from the setup path, because a
            // running image cannot be overwritten.
            if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(setup), StringComparison.OrdinalIgnoreCase)) File.Copy(current, setup, true);
            // The path is quoted so that the spaces in Program Files survive as a single command.
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(RunValue, '"' + companion + '"');
            WriteLocale(locale);
            RegisterUninstaller(setup, home);
            // Runs last, after the autostart, locale and uninstall entries exist, so the new
            // companion starts with its settings in place.
            Process.Start(new ProcessStartInfo(companion) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>
        /// Reverses Install step by step. The steps that can fail harmlessly, such as ExMan
        /// removal, the registry entry and companion shutdown, swallow their errors. File
        /// deletions, by contrast, can still throw to Main.
        /// </summary>
        public static void Uninstall()
        {
            if (IllustratorDetector.IsRunning()) throw new InvalidOperationException("Close Adobe Illustrator before uninstalling CYVERIA.");
            TryRemoveWithExMan();
            var extension = ExtensionPath();
            // Deletion only happens when the path resolves exactly to the expected extension
            // folder.
            if (Directory.Exists(extension) && IsExactExtensionPath(extension)) Directory.Delete(extension, true);
            // The false argument makes DeleteValue a no-op when the value is already gone.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null) run.DeleteValue(RunValue, false);
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            // Errors are ignored, for example a key that is already missing or a process without
            // rights to HKLM.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) try { root.DeleteSubKeyTree(UninstallKey, false); } catch { }
            var home = InstallHome();
            var companion = Path.Combine(home, "CYVERIA.Companion.exe");
            StopCompanion(companion);
            foreach (var file in new[] { companion, Path.Combine(home, "CYVERIA-Illustrator.zxp") }) if (File.Exists(file)) File.Delete(file);
            var setup = Assembly.GetExecutingAssembly().Location;
            // The flag 0x4 with a null target is the Win32 delay-until-reboot delete, used because
            // a running executable cannot delete itself. Only a copy inside the install folder is
            // scheduled, so running setup from elsewhere leaves that file alone.
            if (IsInside(setup, home)) MoveFileEx(setup, null, 0x00000004);
            // The install folder itself is also queued for deletion at reboot.
            MoveFileEx(home, null, 0x00000004);
        }

        /// <summary>
        /// Returns true only when ExManCmd exists, exits within 120 seconds and returns exit code
        /// 0. Any other outcome returns false and triggers the manual extraction. Exceptions from
        /// Process.Start propagate.
        /// </summary>
        private static bool TryInstallWithExMan(string zxp)
        {
            var executable = FindExMan();
            if (executable == null) return false;
            using (var process = Process.Start(new ProcessStartInfo(executable, "--install \"" + zxp + "\"") { UseShellExecute = false, CreateNoWindow = true }))
            {
                return process.WaitForExit(120000) && process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Best effort: waits up to 60 seconds, ignores the result, and swallows any exception.
        /// </summary>
        private static void TryRemoveWithExMan()
        {
            var executable = FindExMan();
            if (executable == null) return;
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(executable, "--remove " + ExtensionId) { UseShellExecute = false, CreateNoWindow = true }))
                    process.WaitForExit(60000);
            }
            catch { }
        }

        /// <summary>
        /// Checks three known ExManCmd locations in order and returns the first that exists, or
        /// null.
        /// </summary>
        private static string FindExMan()
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            var commonX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            var candidates = new[] { Path.Combine(common, "Adobe", "CEP", "ExManCmd.exe"), Path.Combine(commonX86, "Adobe", "CEP", "ExManCmd.exe"), Path.Combine(commonX86, "Adobe", "CEPServiceManager4", "bin", "ExManCmd.exe") };
            foreach (var candidate in candidates) if (File.Exists(candidate)) return candidate;
            return null;
        }

        private static void ExtractSignedExtension(string zxp, string destination)
        {
            // Clears any earlier copy first, so files dropped from the package do not linger.
            if (Directory.Exists(destination) && IsExactExtensionPath(destination)) Directory.Delete(destination, true);
            Directory.CreateDirectory(destination);
            using (var archive = ZipFile.OpenRead(zxp))
            {
                foreach (var entry in archive.Entries)
                {
                    // Zip entries use forward slashes; they are converted before being resolved to
                    // a full path.
                    var target = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // An entry like "../x" resolves outside the destination and is rejected. The
                    // appended separator stops a sibling folder such as "...extension2" from
                    // passing the prefix check for "...extension".
                    if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZXP_PATH_TRAVERSAL");
                    // An empty Name means the entry names a directory, because its full name ends
                    // in a slash.
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
            }
            // Extraction only counts as successful when the package contained CSXS\manifest.xml.
            if (!File.Exists(Path.Combine(destination, "CSXS", "manifest.xml"))) throw new InvalidDataException("ZXP_MANIFEST_MISSING");
        }

        /// <summary>
        /// Writes the embedded resource to "name.new" first and only then replaces the destination.
        /// A failed copy therefore leaves the old file untouched, although a stale .new file may
        /// remain.
        /// </summary>
        private static void ExtractResource(string name, string destination)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // GetManifestResourceStream returns null for an unknown resource name.
                if (input == null) throw new InvalidOperationException("Missing installer payload: " + name);
                using (var output = new FileStream(destination + ".new", FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output);
            }
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(destination + ".new", destination);
        }

        /// <summary>
        /// Kills only processes whose main module path equals this exact companion path, so a
        /// same-named executable elsewhere keeps running. Processes whose module cannot be read are
        /// skipped.
        /// </summary>
        private static void StopCompanion(string companion)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(companion)))
            {
                using (process)
                {
                    try
                    {
                        if (!string.Equals(process.MainModule.FileName, companion, StringComparison.OrdinalIgnoreCase)) continue;
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Stores the normalized locale as UTF-8 without a byte-order mark in the per-user
        /// LocalApplicationData folder.
        /// </summary>
        private static void WriteLocale(string locale)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVERIA", "Plugin");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "locale.txt"), Localizer.NormalizeLocale(locale), new UTF8Encoding(false));
        }

        /// <summary>
        /// Fills in the entry that Programs and Features reads; the uninstall strings point back at
        /// the copied setup executable.
        /// </summary>
        private static void RegisterUninstaller(string setup, string home)
        {
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = root.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", PluginVersion.IllustratorWindowsProductName);
                key.SetValue("DisplayVersion", PluginVersion.Display);
                key.SetValue("Publisher", "CYVERIA");
                key.SetValue("InstallLocation", home);
                // ",0" selects the first icon resource in the setup executable.
                key.SetValue("DisplayIcon", setup + ",0");
                // QuietUninstallString adds /quiet, which Main uses to suppress its message boxes.
                key.SetValue("UninstallString", '"' + setup + '"' + " /uninstall");
                key.SetValue("QuietUninstallString", '"' + setup + '"' + " /uninstall /quiet");
                // NoModify hides the Modify action for this entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The shared CEP extensions folder under Common Files, named by ExtensionId.
        /// </summary>
        private static string ExtensionPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Adobe", "CEP", "extensions", ExtensionId);
        }

        private static bool IsExactExtensionPath(string path)
        {
            // Trailing separators are trimmed so that "...\id\" and "...\id" compare equal.
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            var expectedPath = Path.GetFullPath(ExtensionPath()).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(fullPath, expectedPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers ProgramW6432 so the folder is the 64-bit Program Files even from a 32-bit
        /// process.
        /// </summary>
        private static string InstallHome()
        {
            var programFilesW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
            var programFiles = string.IsNullOrWhiteSpace(programFilesW6432) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : programFilesW6432;
            return Path.Combine(programFiles, "CYVERIA", "Illustrator Plugin");
        }

        /// <summary>
        /// Example: with parent "C:\P\Plugin", "C:\P\Plugin\setup.exe" is inside but
        /// "C:\P\Plugin2\setup.exe" is not, because of the appended separator.
        /// </summary>
        private static bool IsInside(string path, string parent) { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);
    }

    internal sealed partial class InstallerForm : Form
    {
        private readonly ComboBox languages;
        private readonly Label title;
        private readonly Label description;
        private readonly Label detected;
        private readonly Label status;
        private readonly Label product;
        private readonly Label version;
        private readonly ListBox versions;
        private readonly Button install;
        /// <summary>
        /// The current locale code; the combo box handler updates it and ApplyLocale reads it.
        /// </summary>
        private string locale;

        /// <summary>
        /// Builds a fixed-size layout, applies the detected system locale and fills the list of
        /// installations.
        /// </summary>
        public InstallerForm()
        {
            locale = Localizer.DetectSystemLocale();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 540);
            // Equal minimum and maximum sizes stop the window from being resized.
            MinimumSize = MaximumSize = new Size(736, 579);
            Font = new Font("Segoe UI", 9.0f);
            BackColor = Color.White;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var header = new Panel { Dock = DockStyle.Top, Height = 130, BackColor = Color.FromArgb(5, 42, 84) };
            header.Controls.Add(new PictureBox { Location = new Point(28, 24), Size = new Size(330, 78), SizeMode = PictureBoxSizeMode.Zoom, Image = LoadLogo() });
            product = LabelAt(header, 370, 32, 320, 36, 11.0f, FontStyle.Bold, Color.White);
            product.TextAlign = ContentAlignment.MiddleRight;
            version = LabelAt(header, 370, 68, 320, 28, 10.0f, FontStyle.Bold, Color.FromArgb(40, 210, 215));
            version.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(header);
            title = LabelAt(this, 38, 154, 644, 34, 17.0f, FontStyle.Bold, Color.FromArgb(8, 32, 55));
            description = LabelAt(this, 39, 194, 644, 42, 9.0f, FontStyle.Regular, Color.FromArgb(65, 78, 92));
            languages = new ComboBox { Location = new Point(39, 250), Size = new Size(250, 32), DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var code in Localizer.SupportedLocales) languages.Items.Add(new LocaleItem(code, Localizer.LanguageName(code)));
            // LocaleIndex falls back to the first supported locale when the system locale is not
            // supported.
            languages.SelectedIndex = LocaleIndex(locale);
            // A new selection switches the locale and reapplies every text, which also reruns
            // detection.
            languages.SelectedIndexChanged += (sender, eventArgs) => { var item = languages.SelectedItem as LocaleItem; if (item != null) { locale = item.Code; ApplyLocale(); } };
            Controls.Add(languages);
            detected = LabelAt(this, 39, 300, 643, 25, 9.0f, FontStyle.Bold, Color.FromArgb(8, 32, 55));
            versions = new ListBox { Location = new Point(39, 329), Size = new Size(643, 82), IntegralHeight = false };
            Controls.Add(versions);
            status = LabelAt(this, 39, 425, 450, 50, 9.0f, FontStyle.Regular, Color.FromArgb(80, 90, 100));
            install = new Button { Location = new Point(508, 425), Size = new Size(174, 46), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(27, 183, 190), ForeColor = Color.White, Font = new Font("Segoe UI", 10.0f, FontStyle.Bold) };
            install.FlatAppearance.BorderSize = 0;
            install.Click += new EventHandler(InstallClick);
            Controls.Add(install);
            ApplyLocale();
            Detect();
        }

        /// <summary>
        /// Refills the list from a fresh scan. With no installations found, the status shows two
        /// messages; otherwise it shows the count followed by the localized text.
        /// </summary>
        private void Detect()
        {
            versions.Items.Clear();
            foreach (var installation in IllustratorDetector.Detect()) versions.Items.Add(installation);
            status.Text = versions.Items.Count == 0 ? Localizer.Get(locale, "illustratorInstaller.none") + "\n" + Localizer.Get(locale, "illustratorInstaller.shared") : versions.Items.Count + " · " + Localizer.Get(locale, "illustratorInstaller.detected");
        }

        /// <summary>
        /// Runs the install on the UI thread. DoEvents lets the status text and the disabled button
        /// repaint before the blocking call. On failure the button is enabled again so the user can
        /// retry.
        /// </summary>
        private void InstallClick(object sender, EventArgs eventArgs)
        {
            try
            {
                install.Enabled = false;
                status.Text = Localizer.Get(locale, "illustratorInstaller.installing");
                Application.DoEvents();
                InstallerEngine.Install(locale);
                status.Text = Localizer.Get(locale, "illustratorInstaller.completed");
                MessageBox.Show(status.Text, PluginVersion.IllustratorWindowsProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception error)
            {
                status.Text = Localizer.Get(locale, "illustratorInstaller.failed");
                MessageBox.Show(status.Text + "\n\n" + error.Message, PluginVersion.IllustratorWindowsProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                install.Enabled = true;
            }
        }

        /// <summary>
        /// The null check on versions covers calls made before the list box exists; once it does,
        /// each locale change rescans.
        /// </summary>
        private void ApplyLocale()
        {
            Text = Localizer.Get(locale, "illustratorInstaller.windowTitle") + " · V" + PluginVersion.MarketingVersion;
            product.Text = PluginVersion.IllustratorWindowsProductName;
            version.Text = "V" + PluginVersion.MarketingVersion;
            title.Text = Localizer.Get(locale, "installer.title");
            description.Text = Localizer.Get(locale, "illustratorInstaller.description");
            detected.Text = Localizer.Get(locale, "illustratorInstaller.detected");
            install.Text = Localizer.Get(locale, "illustratorInstaller.install");
            if (versions != null) Detect();
        }

        /// <summary>
        /// Creates a label with the given bounds and font, adds it to the parent and returns it.
        /// </summary>
        private static Label LabelAt(Control parent, int x, int y, int width, int height, float size, FontStyle style, Color color)
        {
            var label = new Label { Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, style), ForeColor = color };
            parent.Controls.Add(label);
            return label;
        }

        private int LocaleIndex(string code)
        {
            // A linear search over the supported codes that returns 0 when there is no match.
            for (var index = 0; index < Localizer.SupportedLocales.Count; index++) if (Localizer.SupportedLocales[index] == code) return index;
            return 0;
        }

        /// <summary>
        /// The combo box shows Name through ToString, while Code is kept for the selection handler.
        /// </summary>
        private sealed class LocaleItem
        {
            public string Code { get; private set; }
            public string Name { get; private set; }
            public LocaleItem(string code, string name) { Code = code; Name = name; }
            public override string ToString() { return Name; }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Both switches are matched anywhere in the arguments and ignore case. /quiet only
            // suppresses message boxes and has no effect without /uninstall apart from error
            // boxes.
            var uninstall = args.Any(value => string.Equals(value, "/uninstall", StringComparison.OrdinalIgnoreCase));
            var quiet = args.Any(value => string.Equals(value, "/quiet", StringComparison.OrdinalIgnoreCase));
            try
            {
                if (uninstall)
                {
                    InstallerEngine.Uninstall();
                    if (!quiet) MessageBox.Show("CYVERIA was uninstalled. User settings and secure credentials were preserved.", PluginVersion.IllustratorWindowsProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallerForm());
            }
            catch (Exception error)
            {
                if (!quiet) MessageBox.Show(error.Message, PluginVersion.IllustratorWindowsProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit code 1 lets a silent uninstall caller detect failure.
                Environment.ExitCode = 1;
            }
        }
    }
}
