/*
 * Stores the chosen UI locale as one text file under the user's local application data folder.
 * Read falls back to the system locale when no file exists.
 */
using System;
using System.IO;
using System.Text;

namespace CYVERIA.Shared
{
    public static class LocaleStore
    {
        public static string Read()
        {
            // Any exception, such as an unreadable file, also falls back to the detected system
            // locale, so Read never throws.
            try
            {
                string path = GetPath();
                return File.Exists(path)
                    ? Localizer.NormalizeLocale(File.ReadAllText(path, Encoding.UTF8))
                    : Localizer.DetectSystemLocale();
            }
            catch
            {
                return Localizer.DetectSystemLocale();
            }
        }

        public static void Save(string locale)
        {
            string path = GetPath();
            // This creates the folder tree first, because WriteAllText fails when the directory is
            // missing; failures in Save propagate.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Localizer.NormalizeLocale(locale), new UTF8Encoding(false));
        }

        public static string GetPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVERIA", "Plugin", "locale.txt");
        }
    }
}
