/*
 * Reports the id of a running game process, found by the names "eurotrucks2" and then "amtrucks".
 */
using System.Diagnostics;
using System.Linq;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    public static class Ets2ProcessHelper
    {
        static readonly string[] GameProcesses = { "eurotrucks2", "amtrucks" };

        // The running game's process id, or 0 when neither game runs.
        public static int GamePid
        {
            get
            {
                // Asks the OS afresh on each read; if both games run, the "eurotrucks2" process
                // wins because its name is checked first.
                var game = GameProcesses.SelectMany(Process.GetProcessesByName).FirstOrDefault();
                return game?.Id ?? 0;
            }
        }

        /// <summary>
        /// True when either listed process runs.
        /// </summary>
        public static bool IsEts2Running => GamePid != 0;
    }
}
