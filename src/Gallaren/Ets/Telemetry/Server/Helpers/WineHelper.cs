using Microsoft.Win32;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    public static class WineHelper
    {
        // Wine keeps its own key in the registry it emulates.
        public static bool IsInWine()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Wine")) return key != null;
        }
    }
}
