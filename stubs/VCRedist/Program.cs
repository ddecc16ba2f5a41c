/*
 * STAND-IN for Microsoft's Visual C++ redistributable installer, which can't be had here. Run as
 * VCRedistSetup runs it (/install /quiet /norestart), it marks the x64 runtime installed where the
 * step looks: Installed = 1 under HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64
 * (under Mono, machine-wide in /etc/mono/registry). Any other arguments fail with exit code 1.
 */
using Microsoft.Win32;

static class VCRedist
{
    static int Main(string[] args)
    {
        if (string.Join(" ", args) != "/install /quiet /norestart") return 1;
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            key.SetValue("Installed", 1, RegistryValueKind.DWord);
        return 0;
    }
}
