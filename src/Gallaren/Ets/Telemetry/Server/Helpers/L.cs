/*
 * The user-visible strings, looked up by key and formatted with the given arguments; an unknown
 * key comes back as itself.
 */
using System.Collections.Generic;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    /// <summary>
    /// For example, L.Get("time.minutes_ago", 5) returns "5 min ago".
    /// </summary>
    public static class L
    {
        /// <summary>
        /// Some values contain &lt;b&gt; markup for the caller to render. Placeholders such as {0}
        /// and {1} are filled in by position; "devices.count" is just "{0}", so it formats the
        /// number on its own.
        /// </summary>
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            ["devices.title"] = "Linked devices",
            ["devices.empty"] = "No device is linked yet.",
            ["devices.count"] = "{0}",
            ["devices.last_seen"] = "Last seen {0}",
            ["devices.connected_relay"] = "Connected (relay)",
            ["devices.connected_direct"] = "Connected (local network)",
            ["devices.relay_tooltip"] = "The phone reaches this PC through the relay. {0}",
            ["devices.remove"] = "Remove",
            ["devices.throughput"] = "↑ {0}  ↓ {1}",
            ["devices.unnamed"] = "Unnamed device",
            ["link.title"] = "Link a phone",
            ["link.description"] = "Pair your phone with this PC to see your truck's <b>telemetry</b> on it.",
            ["link.step1"] = "Open the app on your phone.",
            ["link.step2"] = "Choose <b>Link a PC</b>.",
            ["link.step3"] = "Scan the QR code or type the code shown here.",
            ["link.generate"] = "Show pairing code",
            ["link.generating"] = "Getting a code…",
            ["link.try_again"] = "Try again",
            ["link.error_cloud"] = "The pairing service could not be reached. Check your connection and try again.",
            ["link.cancel"] = "Cancel",
            ["link.show_new_code"] = "Show new code",
            ["link.code_expired"] = "This code has expired",
            ["link.no_camera"] = "No camera? Type this code in the app:",
            ["menu.connection_help"] = "Connection help",
            ["time.just_now"] = "just now",
            ["time.minutes_ago"] = "{0} min ago",
            ["time.hours_ago"] = "{0} h ago",
            ["time.yesterday"] = "yesterday",
            ["time.days_ago"] = "{0} days ago",
            ["time.weeks_ago"] = "{0} weeks ago",
            ["time.months_ago"] = "{0} months ago",
            ["dialog.ok"] = "OK",
            ["dialog.cancel"] = "Cancel",
            ["dialog.yes"] = "Yes",
            ["dialog.no"] = "No",
        };

        /// <summary>
        /// The lookup is exact and case-sensitive because the dictionary uses the default comparer.
        /// A missing key comes back as the key itself, so Get("nope") returns "nope" instead of
        /// throwing.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            string text;
            if (!Strings.TryGetValue(key, out text)) return key;
            // With no args the text comes back raw, so braces stay as written. With args,
            // string.Format throws FormatException when a placeholder index has no argument; for
            // example "devices.throughput" with one argument throws.
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
