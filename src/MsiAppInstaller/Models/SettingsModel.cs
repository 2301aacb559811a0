/*
 * Keeps process-wide dock settings in static fields with fixed defaults and maps
 * InstallAppsInProgramData to a registry hive. The values are held in memory only and are not read
 * from the registry here; DockConfig writes InstallAppsInProgramData into this class before
 * storing it through OptionsController.
 */
using Microsoft.Win32;

namespace MsiAppInstaller.Models
{
    public static class SettingsModel
    {
        /// <summary>
        /// Defaults before anything is assigned: dock runs at startup, store tab visible, network
        /// licences off, updates Allow, InstallAppsInProgramData false.
        /// </summary>
        static bool runDockOnRevitStartup = true;
        static bool useNetworkLicences = false;
        static bool storeTabVisible = true;
        static UpdateAction updatePermissionsSetting = UpdateAction.Allow;
        static bool installAppsInProgramData = false;

        public static bool UseNetworkLicences
        {
            get
            {
                return useNetworkLicences;
            }
            set
            {
                useNetworkLicences = value;
            }
        }

        public static bool RunDockOnRevitStartup
        {
            get
            {
                return runDockOnRevitStartup;

            }
            set
            {
                runDockOnRevitStartup = value;
            }
        }

        public static bool StoreTabVisible
        {
            get
            {
                return storeTabVisible;
            }
            set
            {
                storeTabVisible = value;
            }
        }

        public static UpdateAction UpdateActionSetting
        {
            get
            {
                return updatePermissionsSetting;
            }
            set
            {
                updatePermissionsSetting = value;
            }
        }

        /// <summary>
        /// If set to true , then it Dock will install all T4B apps in %ProgramData% otherwise in %UserProfile%
        /// </summary>
        public static bool InstallAppsInProgramData
        {
            get
            {
                return installAppsInProgramData;
            }
            set
            {
                installAppsInProgramData = value;
            }
        }

        /// <summary>
        /// Chooses LocalMachine when InstallAppsInProgramData is true and CurrentUser otherwise, so
        /// the result follows the last value written to that flag.
        /// </summary>
        public static RegistryHive GetRegistryHive()
        {
            if (!InstallAppsInProgramData)
                return RegistryHive.CurrentUser;

            return RegistryHive.LocalMachine;
        }

        /// <summary>
        /// Always returns "64-bit"; no setter or field backs it.
        /// </summary>
        public static string RevitBitVersion
        {
            get
            {
                return "64-bit";
            }
        }
    }
}
