/*
 * Holds shared folder names and a version string, and chooses the base folder that apps install
 * under.
 */
using System;

namespace MsiAppInstaller
{
    public class AppInstallConstants
    {
        public static string FolderDockTools = "TOOLS 4 BIM";
        public static string FolderDockToolsAlternative = "Dock_Apps";

        public static string CurrentRevitVersion = "2017";

        /// <summary>
        /// True returns the machine-wide common data folder and ignores options; false returns the
        /// user's roaming folder with options applied.
        /// </summary>
        public static string GetRooFolderForInstall(bool installAppsInProgramData, Environment.SpecialFolderOption options = Environment.SpecialFolderOption.None) 
            => installAppsInProgramData 
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, options);
    }
}
