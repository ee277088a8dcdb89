/*
 * Describes the client environment sent with requests. Create takes host, platform, architecture,
 * locale and host version from its caller.
 */
namespace CYVERIA.Shared
{
    public sealed class ClientMetadata
    {
        public string Host { get; set; }
        public string Platform { get; set; }
        public string PluginVersion { get; set; }
        public string Architecture { get; set; }
        public string Locale { get; set; }
        public string HostVersion { get; set; }

        /// <summary>
        /// PluginVersion is not a parameter; it always comes from
        /// Shared.PluginVersion.MarketingVersion.
        /// </summary>
        public static ClientMetadata Create(string host, string platform, string architecture, string locale, string hostVersion)
        {
            return new ClientMetadata
            {
                Host = host,
                Platform = platform,
                Architecture = architecture,
                Locale = locale,
                HostVersion = hostVersion,
                PluginVersion = Shared.PluginVersion.MarketingVersion
            };
        }
    }
}
