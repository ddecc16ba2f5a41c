/*
 * Reports the running executable's version as major.minor.build, taking major and minor from its
 * file version but the third part from its product version.
 */
using System.Diagnostics;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    public static class AssemblyHelper
    {
        public static string Version
        {
            get
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName);
                return $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.ProductBuildPart}";
            }
        }
    }
}
