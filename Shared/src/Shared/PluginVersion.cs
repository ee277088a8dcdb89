/*
 * Holds version strings and product names as compile-time constants. Because they are const,
 * referencing assemblies copy the values when compiled and must be rebuilt after any change here.
 */
namespace CYVERIA.Shared
{
    public static class PluginVersion
    {
        public const string MarketingVersion = "1.01";
        public const string Display = "1.020";
        public const string Assembly = "1.20.0.0";
        /// <summary>
        /// This combines MarketingVersion and Display around a "+build." segment.
        /// </summary>
        public const string Informational = "1.01+build.1.020";
        public const string ProductName = "CYVERIA for CorelDRAW";
        public const string CorelWindowsProductName = "CYVERIA for CorelDRAW — Windows";
        public const string CorelMacProductName = "CYVERIA for CorelDRAW — macOS";
        public const string IllustratorWindowsProductName = "CYVERIA for Adobe Illustrator — Windows";
        public const string IllustratorMacProductName = "CYVERIA for Adobe Illustrator — macOS";
        public const string UserAgent = "CYVERIA-CorelDRAW-Bridge/1.020";
    }
}
