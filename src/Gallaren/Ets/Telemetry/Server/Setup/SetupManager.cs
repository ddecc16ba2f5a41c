/*
 * Holds the install steps, chosen once on first use of the class: under Wine only the
 * redistributable and plugin steps are listed, otherwise the firewall and URL reservation steps
 * follow them.
 */
using Gallaren.Ets.Telemetry.Server.Helpers;

namespace Gallaren.Ets.Telemetry.Server.Setup
{
    public static class SetupManager
    {
        public static ISetup[] Steps;

        static SetupManager()
        {
            if (WineHelper.IsInWine())
            {
                Steps = new ISetup[]
                {
                    new VCRedistSetup(),
                    new PluginSetup()
                };
            }
            else
            {
                Steps = new ISetup[]
                {
                    new VCRedistSetup(),
                    new PluginSetup(),
                    new FirewallSetup(),
                    new UrlReservationSetup()
                };
            }
        }
    }
}
