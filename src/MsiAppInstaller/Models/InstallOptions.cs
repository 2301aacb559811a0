using Microsoft.Deployment.WindowsInstaller;
using MsiAppInstaller.Controllers;
using System;
using System.IO;
using Ac.Dock.Api.Model;

namespace MsiAppInstaller.Models
{
    public class InstallOptions
    {
        /// <summary>
        /// This is Dock global configuration properties like apps install for local machine , networklicence path , perissions to update
        /// </summary>
        public DockConfig DockConfiguration { get; set; }

        /// <summary>
        /// This options set additinal T4B apps that would be installed with msi
        /// </summary>
        public DockAppOpt DockAppOptions { get; set; }

        public InstallOptions()
        {

        }

        #region Methods

        /// <summary>
        /// This method proceed the additional app options using the directory of the configuration file
        /// </summary>
        /// <param name="session"></param>
        /// <param name="configPathReadFrom"></param>
        public void ProceedOptions(Session session, string configPathReadFrom)
        {
            try
            {
                // A bare file name such as "options.xml" gives an empty directory, and then
                // nothing is applied and nothing is logged.
                string configDirectory = Path.GetDirectoryName(configPathReadFrom);
                if (!string.IsNullOrWhiteSpace(configDirectory))
                {
                    if (session != null)
                    {
                        session.Log($"ZalbeTro DOCK : Configuration file directory : {configDirectory}");
                    }

                    if (DockConfiguration != null)
                    {
                        // Dock settings are applied before any app is installed, and the network
                        // license step comes after the appearance settings.
                        DockConfiguration.SetDockAppearanceAndBehaviourSettings(session);
                        DockConfiguration.SetNetworkLicensePathAndRegister(session);
                    }

                    if (DockAppOptions != null)
                        DockAppOptions.ProceedDockAppOptions(session, configDirectory); // to install apps

                    // Only logs. Each non-null section has already been processed above.
                    if (DockAppOptions == null && DockConfiguration == null)
                    {
                        if (session != null)
                        {
                            session.Log("ERROR ZalbeTro DOCK : Configuration file seems to be empty");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : Installing additional apps error message:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }
        }

        #endregion
    }
}
