/*
 * One install step: whether it is already done, and doing it; Run throws when the step fails.
 * The steps do their work through the operating system's own tools (registry, netsh).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Gallaren.Ets.Telemetry.Server.Data;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Microsoft.Win32;

namespace Gallaren.Ets.Telemetry.Server.Setup
{
    public interface ISetup
    {
        bool IsDone { get; }
        void Run();
    }

    static class Tool
    {
        // Runs a command and returns its output; a non-zero exit throws.
        public static string Run(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " exited with " + p.ExitCode);
                return output;
            }
        }

        public static bool Succeeds(string file, string args)
        {
            try { Run(file, args); return true; }
            catch (Exception) { return false; }
        }
    }

    // The Visual C++ runtime the game plugin needs; installed from the redistributable beside the program.
    public class VCRedistSetup : ISetup
    {
        public bool IsDone
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                    return key?.GetValue("Installed") is int installed && installed == 1;
            }
        }

        public void Run()
        {
            Tool.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vc_redist.x64.exe"), "/install /quiet /norestart");
        }
    }

    // Copies the telemetry plugin from the program's plugins folder into the game's.
    public class PluginSetup : ISetup
    {
        static string Source => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");

        // The game's plugin folder under Steam's library, or null when the game isn't there.
        static string Target
        {
            get
            {
                var steam = GameHomeResolver.SteamRoot();
                var game = steam == null ? null : Path.Combine(steam, "steamapps", "common", "Euro Truck Simulator 2");
                return game != null && Directory.Exists(game) ? Path.Combine(game, "bin", "win_x64", "plugins") : null;
            }
        }

        public bool IsDone
        {
            get
            {
                var target = Target;
                return target != null && Directory.Exists(Source) && Directory.GetFiles(Source, "*.dll").All(f =>
                    File.Exists(Path.Combine(target, Path.GetFileName(f))) &&
                    File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(Path.Combine(target, Path.GetFileName(f)))));
            }
        }

        public void Run()
        {
            var target = Target ?? throw new DirectoryNotFoundException("The game's folder was not found");
            var plugins = Directory.GetFiles(Source, "*.dll");
            if (plugins.Length == 0) throw new FileNotFoundException("No plugin in " + Source);
            Directory.CreateDirectory(target);
            foreach (var plugin in plugins) File.Copy(plugin, Path.Combine(target, Path.GetFileName(plugin)), true);
        }
    }

    // Lets phones on the LAN reach the local server's port.
    public class FirewallSetup : ISetup
    {
        const string Rule = "Gallaren Telemetry Server";

        public bool IsDone => Tool.Succeeds("netsh", "advfirewall firewall show rule name=\"" + Rule + "\"");

        public void Run()
        {
            Tool.Run("netsh", "advfirewall firewall add rule name=\"" + Rule + "\" dir=in action=allow protocol=TCP localport=" + CloudConfig.Port);
        }
    }

    // Lets the local server's HttpListener take http://+:Port/ without administrator rights.
    public class UrlReservationSetup : ISetup
    {
        static string Url => "http://+:" + CloudConfig.Port + "/";

        public bool IsDone
        {
            get
            {
                try { return Tool.Run("netsh", "http show urlacl url=" + Url).Contains(Url); }
                catch (Exception) { return false; }
            }
        }

        public void Run()
        {
            Tool.Run("netsh", "http add urlacl url=" + Url + " user=Everyone");
        }
    }
}
