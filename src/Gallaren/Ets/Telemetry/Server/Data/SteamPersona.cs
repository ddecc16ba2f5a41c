using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    /// <summary>
    /// The persona name (display name) the currently signed-in Steam user has on Steam, read from the
    /// local <c>config/loginusers.vdf</c>.
    /// </summary>
    public static class SteamPersona
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const ulong SteamId64Base = 76561197960265728UL;

        private static readonly object Lock = new object();

        private static Tuple<string, DateTime, int, string> _cached;
        private static string _lastError;

        /// <summary>The signed-in Steam account's persona name, or <c>null</c> if it can't be read (Steam not installed, or no signed-in account with a saved persona name).</summary>
        public static string GetName()
        {
            try
            {
                var steam = GameHomeResolver.SteamRoot();
                if (string.IsNullOrEmpty(steam))
                    return null;
                var path = Path.Combine(steam, "config", "loginusers.vdf");
                if (!File.Exists(path))
                    return null;
                var lastWrite = File.GetLastWriteTimeUtc(path);
                var activeUser = GameHomeResolver.ActiveSteamUser();
                lock (Lock)
                {
                    if (_cached == null || _cached.Item1 != path || _cached.Item2 != lastWrite || _cached.Item3 != activeUser)
                        _cached = Tuple.Create(path, lastWrite, activeUser, PickPersonaName(File.ReadAllText(path), activeUser));
                    
                    return _cached.Item4;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != _lastError)
                    Log.WarnFormat("Could not read the Steam persona name: {0}", ex.Message);
                _lastError = ex.Message;
                return null;
            }
        }

        /// <summary>The persona name of the account in a <c>loginusers.vdf</c>: <paramref name="activeAccountId"/>'s entry if non-zero and present, otherwise the one entry flagged the current account.</summary>
        public static string PickPersonaName(string loginUsersVdf, int activeAccountId)
        {
            object node;
            var users = GameHomeResolver.ParseVdf(loginUsersVdf).TryGetValue("users", out node) ? node as Dictionary<string, object> : null;
            if (users == null)
                return null;
            Dictionary<string, object> entry = null;
            if (activeAccountId != 0)
            {
                var steamId64 = (SteamId64Base + (uint)activeAccountId).ToString();
                entry = users.TryGetValue(steamId64, out node) ? node as Dictionary<string, object> : null;
            }
            else // no active account known — accept the entry flagged the current account, but only if unambiguous
            {
                var recent = users.Values.OfType<Dictionary<string, object>>().Where(u => GameHomeResolver.Lookup(u, "MostRecent") == "1").ToList();
                entry = recent.Count == 1 ? recent[0] : null;
            }
            var name = entry == null ? null : GameHomeResolver.Lookup(entry, "PersonaName");
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
