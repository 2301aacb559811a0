/*
 * Writes app metadata into the Windows registry and records which keys an app uses. RegisterApp
 * first creates or updates a chain of keys ending in the app GUID and fills its values. It then
 * adds the chain's key names and the GUID to the InstallInfo stored at the app's config location.
 * The static helpers work without an instance: one sets a single visibility flag for the current
 * user, one walks the keys under PathToKeys and turns flags on by app name, and one loads an
 * assembly or returns null. Logging happens only when a Session is available.
 */
using Ac.Dock.Api.Interfaces;
using Ac.Dock.Api.Model.Apps;
using Ac.Dock.AppRemover.Model;
using Ac.Dock.AppRemover.Model.Install;
using Ac.Dock.AppRemover.Utils;
using Ac.Utilities;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using MsiAppInstaller.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MsiAppInstaller.Services
{
    public class RegisterAppToRegistryController : IRegisterApp
    {
        /// <summary>
        /// When null, which is the default after construction, RegisterApp still runs but writes no
        /// log lines.
        /// </summary>
        public Session session { get; set; }

        public RegisterAppToRegistryController()
        {

        }

        /// <summary>
        /// Registry values are written before InstallInfo is updated, so a failure while writing
        /// keys skips the InstallInfo update. Exceptions are logged and not rethrown.
        /// </summary>
        public void RegisterApp(SmartRevitAppBase app)
        {
            try
            {
                CreateUpdateAppRegistryValues(app);
                UpdateAppInstallInfo(app);
            }
            catch (Exception ex)
            {
                if (session != null)
                    session.Log(string.Format("ERROR ZalbeTro DOCK : App install error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// The registryLocation here is the one reported through the out parameter of
        /// InstallInfo.Load and is also where the record is saved. It is unrelated to the key path
        /// built in CreateUpdateAppRegistryValues. A null result starts a fresh InstallInfo.
        /// </summary>
        private void UpdateAppInstallInfo(SmartRevitAppBase app)
        {
            string registryLocation = "";
            InstallInfo registryInstallInfo = InstallInfo.Load(app.AppConfigLocation, true, out registryLocation);
            if (registryInstallInfo == null)
                registryInstallInfo = new InstallInfo();
            // These names follow the same order as the key chain: Software, Owner, LauncherName,
            // Apps, then the version. The version here comes from AppInstallConstants, whereas the
            // chain uses app.RevitVersion.
            registryInstallInfo.UsedRootRegistryKeys.Add(RegistyConstants.Software);
            registryInstallInfo.UsedRootRegistryKeys.Add(RegistyConstants.Owner);
            registryInstallInfo.UsedRootRegistryKeys.Add(RegistyConstants.LauncherName);
            registryInstallInfo.UsedRootRegistryKeys.Add(RegistyConstants.Apps);
            registryInstallInfo.UsedRootRegistryKeys.Add(AppInstallConstants.CurrentRevitVersion);
            // The GUID string is the leaf key that CreateUpdateAppRegistryValues creates for this
            // app.
            registryInstallInfo.AddedRegistryKeys.Add(app.AppGUID.ToString());
            registryInstallInfo.Save(registryLocation);
        }

        private void CreateUpdateAppRegistryValues(SmartRevitAppBase app)
        {
            string registryLocation = "";
            using RegistryKey registryBaseKey = RegistryUtils.GetBaseRegisterKey(SettingsModel.GetRegistryHive());
            // The empty catch keeps a failure in reading the key name or in logging from stopping
            // the registration.
            try
            {
                if (session != null)
                    session.Log(string.Format("ZalbeTro DOCK : Registering app {0} in {1}", app.AppName, registryBaseKey.Name));
            }
            catch { }
            using RegistryKey rootSoftwareKey
                = RegistryUtils.RetrieveCreateRegisterKey(
                    RegistryUtils.RetrieveCreateRegisterKey(
                        RegistryUtils.RetrieveCreateRegisterKey(
                            RegistryUtils.RetrieveCreateRegisterKey(
                                RegistryUtils.RetrieveCreateRegisterKey(
                                    RegistryUtils.RetrieveCreateRegisterKey(
                                            registryBaseKey, RegistyConstants.Software, true, ref registryLocation),
                                            RegistyConstants.Owner, true, ref registryLocation),
                                            RegistyConstants.LauncherName, true, ref registryLocation),
                                            RegistyConstants.Apps, true, ref registryLocation),
                                            app.RevitVersion, true, ref registryLocation),
                                            app.AppGUID.ToString(), true, ref registryLocation);
            // Every value is stored as a string, so booleans are written as "True" or "False".
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "AppName", app.AppName);
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "Version", app.Version.ToString());
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "Status", app.Status.ToString());
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "AppCommerceType", app.AppCommerceType.ToString());
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "AppConfiguration", app.AppConfigLocation);
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "AssemblyName", app.AssemblyName);
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "IsVisibleInAppWindow", app.IsVisibleInAppWindow.ToString());
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "RevitToolbarIsVisible", app.IsVisibleInRevitRibbon.ToString());
            // Blank HelpUrl or Description writes nothing, so a value left by an earlier
            // registration of the same GUID stays in place.
            if (!string.IsNullOrWhiteSpace(app.HelpUrl))
                RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "EHelpUrl", app.HelpUrl);
            if (!string.IsNullOrWhiteSpace(app.Description))
                RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "Description", app.Description);
            RegistryUtils.CreateUpdateValueKey(rootSoftwareKey, "ToolGroup", app.ToolGroup.ToString());
        }

        /// <summary>
        /// Always targets the current-user hive, whatever SettingsModel selects, and ignores every
        /// exception, including a missing key.
        /// </summary>
        public static void SetAppVisibility(SmartRevitAppBase app)
        {
            try
            {
                RegistryUtils.CreateUpdateValueKey(GetAppRegistryKey(app), "IsVisibleInAppWindow", app.IsVisibleInAppWindow.ToString());
            }
            catch { }
        }

        private static RegistryKey GetAppRegistryKey(SmartRevitAppBase app)
        {
            return RegistryUtils.GetAppRegistryKey(RegistryHive.CurrentUser, app.RevitVersion, app.AppGUID.ToString(), true);
        }

        /// <summary>
        /// Only ever writes "true", so an app absent from the lists keeps its current flags. Names
        /// are matched with ==, which is an ordinal, case-sensitive comparison: an entry "Sheets"
        /// matches AppName "Sheets" but not "sheets".
        /// </summary>
        public static void SetVisibleInFavoritesAndRibbonMenu(Session session, List<MsiAppInstaller.Models.App> visibleToolsInFavorites, List<MsiAppInstaller.Models.App> visibleToolsInRevitRibbonMenu)
        {
            try
            {
                using RegistryKey registryBaseKey = RegistryUtils.GetBaseRegisterKey(SettingsModel.GetRegistryHive());
                using RegistryKey registryPathToKeysKey = registryBaseKey.OpenSubKey(RegistyConstants.PathToKeys);
                // If the PathToKeys key does not exist, the method returns without changes.
                if (registryPathToKeysKey != null)
                {
                    string[] registryPathToKeysKeyNames = registryPathToKeysKey.GetSubKeyNames();
                    // Each subkey name is opened writable below, because the flags are written
                    // directly into that key.
                    if (registryPathToKeysKeyNames != null && registryPathToKeysKeyNames.Length > 0)
                    {
                        foreach (string registryPathToKeysKeyName in registryPathToKeysKeyNames)
                        {
                            try
                            {
                                using RegistryKey registryPathToRegistryKey = registryPathToKeysKey.OpenSubKey(registryPathToKeysKeyName, true);
                                string appName = RegistryUtils.RetrieveRegisterValue(registryPathToRegistryKey, "AppName");
                                // Subkeys without an AppName value are skipped.
                                if (!string.IsNullOrWhiteSpace(appName))
                                {
                                    if (session != null)
                                    {
                                        // && binds tighter than ||, so a line is logged when the
                                        // name appears in either non-empty list.
                                        if (!CollectionUtils.IsNullOrEmptyIList(visibleToolsInFavorites)
                                            && visibleToolsInFavorites.Any(x => x.Name == appName)
                                            || !CollectionUtils.IsNullOrEmptyIList(visibleToolsInRevitRibbonMenu)
                                            && visibleToolsInRevitRibbonMenu.Any(x => x.Name == appName))
                                        {
                                            session.Log(string.Format("ZalbeTro DOCK : Reading app {0}", appName));
                                        }
                                    }
                                    // The two checks are independent, so an app named in both
                                    // lists gets both flags.
                                    if (!CollectionUtils.IsNullOrEmptyIList(visibleToolsInFavorites) 
                                        && visibleToolsInFavorites.Any(x => x.Name == appName))
                                    {
                                        RegistryUtils.CreateUpdateValueKey(
                                            registryPathToRegistryKey
                                            , "IsVisibleInAppWindow"
                                            , "true");
                                    }
                                    if (!CollectionUtils.IsNullOrEmptyIList(visibleToolsInRevitRibbonMenu)
                                        && visibleToolsInRevitRibbonMenu.Any(x=>x.Name == appName))
                                    {
                                        RegistryUtils.CreateUpdateValueKey(
                                            registryPathToRegistryKey
                                            , "RevitToolbarIsVisible"
                                            , "true");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (session != null)
                                    session.Log(string.Format("ERROR : Set visible in favorites and ribbon menu error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (session != null)
                    session.Log(string.Format("ERROR : Set visible in favorites and ribbon menu error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Returns null both for a blank path and for any failure in Assembly.LoadFrom, so callers
        /// must check for null.
        /// </summary>
        public static Assembly LoadAssembly(string AssemblyLocation)
        {
            Assembly assembly = null;
            if (!string.IsNullOrWhiteSpace(AssemblyLocation))
            {
                try
                {
                    assembly = Assembly.LoadFrom(AssemblyLocation);
                }
                catch
                {
                    assembly = null;
                }
            }
            return assembly;
        }
    }
}
