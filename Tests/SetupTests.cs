/*
 * Checks the setup steps: their order in the list, and that the URL reservation step counts as
 * done only after it runs.
 */
using System;
using System.IO;
using System.Linq;
using Gallaren.Ets.Telemetry.Server.Setup;
using NUnit.Framework;

namespace Tests
{
    public class SetupTests
    {
        [Test]
        public void OutsideWineAllFourStepsAreListed()
        {
            Assert.That(SetupManager.Steps.Select(s => s.GetType().Name), Is.EqualTo(new[]
                { "VCRedistSetup", "PluginSetup", "FirewallSetup", "UrlReservationSetup" }));
        }

        [Test]
        public void UrlReservationIsDoneOnlyAfterItRan()
        {
            var stubs = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs"));
            // Puts the stubs folder first on PATH, using ':' as the separator, so the netsh found
            // there runs; NETSH_STATE points it at a fresh temp file, so a new test run starts
            // with no reservation stored.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_STATE", Path.GetTempFileName());

            var step = new UrlReservationSetup();
            Assert.That(step.IsDone, Is.False);
            step.Run();
            Assert.That(step.IsDone, Is.True);
        }
    }
}
