/*
 * Builds the install folders of the Fenvovan programs from this machine's Program Files folder;
 * each property recomputes its path on every read, so nothing is cached.
 */
using System;
using System.IO;

namespace Fenvovan.LORRERIX.DataAcquiring
{
    /// <summary>
    /// Folders of the Fenvovan programs on this machine.
    /// </summary>
    public static class PathUtilities
    {
        public static string ProgramFilesFolder => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        public static string UpdaterSetupConfigFolder => Path.Combine(ProgramFilesFolder, "Fenvovan", "Updater", "SetupConfig");

        public static string UpdaterUpdaterSetupConfigFolder => Path.Combine(ProgramFilesFolder, "Fenvovan", "UpdaterUpdater", "SetupConfig");
    }
}
