/*
 * Fixed cloud settings plus the local port and the API base URL, which come from configuration.
 */
using System.Configuration;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    public static class CloudConfig
    {
        public const string WebsiteUrl = "https://relay-app.example/";
        public const string ConnectHelpUrl = "https://relay-app.example/connect-help";

        public const int ProtocolVersion = 8;
        /// <summary>
        /// Read once when the class initializes; a missing Port setting falls back to 31377, and a
        /// non-numeric one throws.
        /// </summary>
        public static readonly int Port = int.Parse(ConfigurationManager.AppSettings["Port"] ?? "31377");

        private const string ProductionApiBaseUrl = "https://api.relay-app.example";
        // The app setting CloudApiBaseUrl points runs and tests at another host.
        public static readonly string ApiBaseUrl = ConfigurationManager.AppSettings["CloudApiBaseUrl"] ?? ProductionApiBaseUrl;
    }
}
