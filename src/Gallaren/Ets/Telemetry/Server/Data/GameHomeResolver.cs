/*
 * Where Steam lives and who is signed in to it, and the reading of Steam's text VDF files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    public static class GameHomeResolver
    {
        const string SteamKey = @"Software\Valve\Steam";

        // Steam's folder from the registry, or the usual folder where there is no registry entry.
        public static string SteamRoot()
        {
            var path = Registry.CurrentUser.OpenSubKey(SteamKey)?.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(path)) return path;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new[] { Path.Combine(home, ".steam", "steam"), Path.Combine(home, ".local", "share", "Steam") }
                .FirstOrDefault(Directory.Exists);
        }

        // The signed-in account's id, or 0 when Steam isn't running or says none.
        public static int ActiveSteamUser()
        {
            var value = Registry.CurrentUser.OpenSubKey(SteamKey + @"\ActiveProcess")?.GetValue("ActiveUser");
            return value is int id ? id : 0;
        }

        // A key's text value in a VDF node, whatever the key's case; null when absent or a node.
        public static string Lookup(Dictionary<string, object> node, string key)
        {
            return node.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value as string;
        }

        // "key" "value" pairs and "key" { ... } nodes, with // comments and \ escapes.
        public static Dictionary<string, object> ParseVdf(string text)
        {
            int i = 0;
            return ParseNode(text, ref i);
        }

        static Dictionary<string, object> ParseNode(string text, ref int i)
        {
            var node = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string key = null;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; }
                else if (c == '}') { i++; return node; }
                else if (c == '{') { i++; var child = ParseNode(text, ref i); if (key != null) node[key] = child; key = null; }
                else
                {
                    var token = Token(text, ref i);
                    if (key == null) key = token;
                    else { node[key] = token; key = null; }
                }
            }
            return node;
        }

        static string Token(string text, ref int i)
        {
            var sb = new StringBuilder();
            if (text[i] != '"')
            {
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '{' && text[i] != '}') sb.Append(text[i++]);
                return sb.ToString();
            }
            for (i++; i < text.Length && text[i] != '"'; i++)
                sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
            i++;
            return sb.ToString();
        }
    }
}
