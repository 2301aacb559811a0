using Microsoft.Deployment.WindowsInstaller;
using MsiAppInstaller.Controllers;
using MsiAppInstaller.Models;
using MsiAppInstaller.Services;
using System.IO;

namespace MsiAppInstaller
{
    /// <summary>
    /// The custom actions that Windows Installer calls while the Dock's .msi installs.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Writes the Dock's settings and the network licence server from the installer's keys.
        /// </summary>
        [CustomAction]
        public static ActionResult SetDockSettings(Session session)
        {
            var config = DockConfig.CreateFromWixCustomActionData(session.CustomActionData, session);
            config.SetDockAppearanceAndBehaviourSettings(session);
            config.SetNetworkLicensePathAndRegister(session);
            return ActionResult.Success;
        }

        /// <summary>
        /// Installs the apps that the configuration file in the installer's folder names.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallAppsFromConfig(Session session)
        {
            OptionsController.RetrieveOptionsFromRegister(session);
            AppInstallerFromConfig.InstallAppsFromMsiFilesInFolder(session, session["SOURCEDIR"]);
            return ActionResult.Success;
        }

        /// <summary>
        /// Installs every app .msi of the folder APPSFOLDER.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallAppsFromFolder(Session session)
        {
            OptionsController.RetrieveOptionsFromRegister(session);
            AppInstallerFromConfig.InstallAppsFromFolder(session, Directory.GetFiles(session["APPSFOLDER"], "*.msi"));
            return ActionResult.Success;
        }

        /// <summary>
        /// Installs the store's apps whose keys the installer's file name carries: Dock_2017_KEY1_KEY2.msi.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallAppsFromStore(Session session)
        {
            OptionsController.RetrieveOptionsFromRegister(session);
            AppInstallerFromConfig.InstallAppsFromMsiFileName(session, session["ORIGINALDATABASE"]);
            return ActionResult.Success;
        }
    }
}
