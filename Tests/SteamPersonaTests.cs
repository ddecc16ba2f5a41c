/*
 * Checks how a persona name is picked from a Steam users VDF text.
 */
using Gallaren.Ets.Telemetry.Server.Data;
using NUnit.Framework;

namespace Tests
{
    public class SteamPersonaTests
    {
        /// <summary>
        /// Two accounts: the first is marked MostRecent "1" and has escaped quotes in its name, the
        /// second uses the lowercase key "mostrecent" with "0".
        /// </summary>
        const string Vdf = "\"users\"\n{\n\t\"76561197960265738\"\n\t{\n\t\t\"AccountName\"\t\t\"a\"\n\t\t\"PersonaName\"\t\t\"Driver \\\"One\\\"\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n"
            + "\t\"76561197960265739\"\n\t{\n\t\t\"PersonaName\"\t\t\"Two\"\n\t\t\"mostrecent\"\t\t\"0\"\n\t}\n}\n";

        [Test]
        public void PersonaNameComesFromTheActiveAccountElseTheOnlyMostRecentOne()
        {
            // With 11 the second account is the one picked; with 0 the name comes from the only
            // account marked most recent, unescaped; with 99 nothing is picked.
            Assert.That(SteamPersona.PickPersonaName(Vdf, 11), Is.EqualTo("Two"));
            Assert.That(SteamPersona.PickPersonaName(Vdf, 0), Is.EqualTo("Driver \"One\""));
            Assert.That(SteamPersona.PickPersonaName(Vdf, 99), Is.Null);
            // Setting the second entry's "0" to "1" marks both accounts as most recent, even with
            // the lowercase key, so no name is picked.
            Assert.That(SteamPersona.PickPersonaName(Vdf.Replace("\"0\"", "\"1\""), 0), Is.Null);
        }
    }
}
