/*
 * Holds the program-wide names, fixed identifier and file locations, all set once in the static
 * constructor on first access to any member. ProgramName, ManufacturerName and the fixed GUID are
 * read-only, while AssemblyPath and InstallFolder can be replaced later. DefaultUserConfig and
 * UserConfig are computed once from the other values and do not follow later changes to
 * InstallFolder.
 */
using Ac.Dock.AppRemover.Model;
using Ac.Utilities;
using System;

namespace MsiAppInstaller.Models
{
    public static class ConstantsModel
    {
        private static string icProgramName;
        public static string ProgramName { get { return icProgramName; } }

        private static string icManufacturerName;
        public static string ManufacturerName { get { return icManufacturerName; } }

        private static Guid icSmartRevitDockGuid;

        private static Uri icAssemblyPath;
        public static Uri AssemblyPath
        {
            get
            {
                return icAssemblyPath;
            }
            set
            {
                icAssemblyPath = value;
            }
        }

        private static Uri icInstallFolder;
        public static Uri InstallFolder
        {
            get
            {
                return icInstallFolder;
            }
            set
            {
                icInstallFolder = value;
            }
        }

        private static Uri icDefaultUserConfig;
        public static Uri DefaultUserConfig { get { return icDefaultUserConfig; } }

        private static Uri icUserConfig;
        public static Uri UserConfig { get { return icUserConfig; } }

        public static Guid SmartRevitDockGuid
        {
            get
            {
                return icSmartRevitDockGuid;
            }
        }

        /// <summary>
        /// If either HelperClass call throws here, the type fails to initialise and every later
        /// access to ConstantsModel throws TypeInitializationException.
        /// </summary>
        static ConstantsModel()
        {
            icProgramName = "SmartRevit";
            icManufacturerName = "Ixvira";
            icSmartRevitDockGuid = Guid.Parse("{3688F901-5DF7-4251-827B-47976FF5EF5A}");

            icAssemblyPath = HelperClass.GetAssemblyPath();

            icInstallFolder = HelperClass.GetInstallLocation();
            // The relative path is resolved against the install folder by the Uri(base, relative)
            // rules, so the folder Uri needs a trailing separator for the Config folder to sit
            // inside it rather than replace its last segment.
            icDefaultUserConfig = new Uri(icInstallFolder, @"Config\DefaultUserConfig.xml");

            // Built by string concatenation as the roaming AppData folder, then manufacturer,
            // program name and the current version from AppInstallConstants, each separated by a
            // backslash, ending in UserConfig.xml.
            icUserConfig = new Uri(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                    + @"\" + ManufacturerName
                    + @"\" + icProgramName
                    + @"\" + AppInstallConstants.CurrentRevitVersion
                    + @"\UserConfig.xml");
        }
    }
}
