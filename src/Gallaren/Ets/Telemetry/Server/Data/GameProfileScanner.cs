/*
 * The game's Documents folder and its profile folder names, which are the profile's name in hex.
 */
using System;
using System.IO;
using System.Text;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    public static class GameProfileScanner
    {
        // "ats" is American Truck Simulator's folder, anything else Euro Truck Simulator 2's.
        public static string GetDocumentsRoot(string game)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                game == "ats" ? "American Truck Simulator" : "Euro Truck Simulator 2");
        }

        // The UTF-8 name a profile folder encodes, or null when it isn't even-length hex.
        public static string TryDecodeHexName(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out bytes[i]))
                    return null;
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
