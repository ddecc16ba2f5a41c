/*
 * This program's per-user data folder.
 */
using System;
using System.IO;

namespace TalvaFen
{
    public static class ClientStore
    {
        /// <summary>
        /// Set once at type initialisation; creating the folder is Ensure's job.
        /// </summary>
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaFen");

        /// <summary>
        /// A folder that already exists is left as it is.
        /// </summary>
        public static void Ensure() { Directory.CreateDirectory(DataDir); }
    }
}
