/*
 * Reads and writes the Dock's options as string values under a per-Revit-version "Dock" registry
 * key, copying them to and from the static SettingsModel. GetDockSettingsKey walks Software,
 * vendor, launcher name, current Revit version and "Dock", opening each subkey or creating it when
 * absent. The registry view it uses depends on the Revit bitness. InstallAppsInProgramData is kept
 * under LocalMachine, while the other options use the hive SettingsModel.GetRegistryHive returns.
 * Most methods swallow registry errors and fall back to the model's current value. An optional
 * installer Session receives progress logs.
 */
using Ac.Dock.AppRemover.Model;
using Ac.Dock.AppRemover.Utils;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using MsiAppInstaller.Models;
using Sp.Agent.Distributor;
using System;

namespace MsiAppInstaller.Controllers
{
    public class OptionsController
    {
        /// <summary>
        /// The LocalMachine value is read first and then the user-hive value is read. The user hive
        /// can only switch InstallAppsInProgramData on, never off. For example, machine "False" and
        /// user "True" gives true, while machine "True" and user "False" stays true.
        /// </summary>
        public static void RetrieveOptionsFromRegister(Session session = null)
        {
            SettingsModel.InstallAppsInProgramData = RetrieveBoolValue(GetDockSettingsKey(false, RegistryHive.LocalMachine), "InstallAppsInProgramData", SettingsModel.InstallAppsInProgramData);
            if (session != null)
            {
                session.Log($"ZalbeTro DOCK : Extracted from local machine registry settings for Local Machine : {SettingsModel.InstallAppsInProgramData}");
            }

            // The key may be null if any level could not be opened or created; every
            // RetrieveBoolValue and RetrieveEnumValue call then returns the value passed as its
            // fallback. Missing keys are created even though writable is false.
            using var registryKey = GetDockSettingsKey(false, SettingsModel.GetRegistryHive());

            SettingsModel.RunDockOnRevitStartup = RetrieveBoolValue(registryKey, "DockDefaultVisible", SettingsModel.RunDockOnRevitStartup);
            SettingsModel.UseNetworkLicences = RetrieveBoolValue(registryKey, "UseNetworkLicences", SettingsModel.UseNetworkLicences);

            if (session != null)
            {
                session.Log($"ZalbeTro DOCK : Before extracting from user settings for Local Machine : {SettingsModel.InstallAppsInProgramData}");
            }
            // The fallback here is the machine value set above, so when the user hive lacks the
            // value the result equals the machine setting.
            var installAppsInProgramData = RetrieveBoolValue(registryKey, "InstallAppsInProgramData", SettingsModel.InstallAppsInProgramData, session);
            if (session != null)
            {
                session.Log($"ZalbeTro DOCK : Extracted from user registry settings for Local Machine : {installAppsInProgramData}");
            }
            // Only a true result is copied, so the two hives combine as a logical OR.
            if (installAppsInProgramData)
            {
                SettingsModel.InstallAppsInProgramData = installAppsInProgramData;
            }

            SettingsModel.StoreTabVisible = RetrieveBoolValue(registryKey, "StoreTabVisible", SettingsModel.StoreTabVisible);
            SettingsModel.UpdateActionSetting = RetrieveEnumValue(registryKey, "UpdateSettings", SettingsModel.UpdateActionSetting);
        }

        /// <summary>
        /// A null key or any exception leaves the model's value unchanged.
        /// </summary>
        private static void RetrieveOptionsFromRegisterForLocalMachine()
        {
            try
            {
                using RegistryKey registryKey = GetDockSettingsKey(false, RegistryHive.LocalMachine);
                if (registryKey != null)
                {
                    SettingsModel.InstallAppsInProgramData = RetrieveBoolValue(registryKey, "InstallAppsInProgramData", SettingsModel.InstallAppsInProgramData);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// A missing value, detected through the "NotFound" default passed to GetValue, returns the
        /// supplied fallback. Only the exact string "True" yields true; any other stored string,
        /// such as "true" or "1", yields false. This matches bool.ToString(), which writes "True"
        /// or "False".
        /// </summary>
        private static bool RetrieveBoolValue(RegistryKey baseKey, string keyName, bool settingsModelKey, Session session = null)
        {
            try
            {
                if (baseKey != null)
                {
                    if (session != null)
                    {
                        session.Log($"ZalbeTro DOCK : Extracting value from {baseKey.Name} for key {keyName}");
                    }
                    // A non-string value such as a DWORD makes this cast throw; the catch below
                    // then returns the fallback.
                    string value = (string)baseKey.GetValue(keyName, "NotFound");
                    if (session != null)
                    {
                        session.Log($"ZalbeTro DOCK : Extracted value for {keyName} : {value}");
                    }

                    if (value != "NotFound")
                    {
                        if (value == "True")
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return settingsModelKey;
                    }
                }
                else
                {
                    if (session != null)
                    {
                        session.Log("ZalbeTro DOCK :basekey is null");
                    }
                }
            }
            catch
            {

            }
            return settingsModelKey;

        }


        /// <summary>
        /// Converts a stored string to UpdateAction and returns the fallback when the value is
        /// missing, unparsable or unreadable. Enum.TryParse accepts the case-sensitive names
        /// written by ToString, such as "Auto". It also accepts numeric strings such as "2".
        /// </summary>
        private static UpdateAction RetrieveEnumValue(RegistryKey BaseKey, string KeyName, UpdateAction SettingsModelKey)
        {
            try
            {
                if (BaseKey != null)
                {
                    string value = (string)BaseKey.GetValue(KeyName, "NotFound");

                    if (value != "NotFound")
                    {
                        // This initial value is always overwritten by TryParse and only serves to
                        // satisfy definite assignment.
                        UpdateAction parsedAction = UpdateAction.Allow;
                        if (Enum.TryParse<UpdateAction>(value, out parsedAction))
                        {
                            return parsedAction;
                        }
                    }
                    else
                    {
                        return SettingsModelKey;
                    }
                }
            }
            catch
            {

            }
            return SettingsModelKey;
        }

        /// <summary>
        /// Writes the four user options to the model's hive first, then InstallAppsInProgramData to
        /// LocalMachine. Exceptions from the first block reach the caller. The LocalMachine write
        /// is wrapped in a try so that lacking administrator rights loses only that one value.
        /// </summary>
        public static void WriteOptionsToRegister()
        {
            RegistryKey registryKey = GetDockSettingsKey(true, SettingsModel.GetRegistryHive());


            CreateUpdateValueKey(registryKey, "DockDefaultVisible", SettingsModel.RunDockOnRevitStartup.ToString());
            CreateUpdateValueKey(registryKey, "UseNetworkLicences", SettingsModel.UseNetworkLicences.ToString());
            CreateUpdateValueKey(registryKey, "StoreTabVisible", SettingsModel.StoreTabVisible.ToString());
            CreateUpdateValueKey(registryKey, "UpdateSettings", SettingsModel.UpdateActionSetting.ToString());
            // Closes the handle before the variable is reused for the LocalMachine key.
            registryKey.Close();


            try
            {
                registryKey = GetDockSettingsKey(true, RegistryHive.LocalMachine);
                if (registryKey != null)
                {
                    CreateUpdateValueKey(registryKey, "InstallAppsInProgramData", SettingsModel.InstallAppsInProgramData.ToString());
                    registryKey.Close();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns true only when the LocalMachine key was opened and SetValue completed. If the
        /// key cannot be opened, the method logs and returns false. Because returnValue is set
        /// after SetValue, an exception from the write also leaves the result false.
        /// </summary>
        public static bool SetInstallAppsInProgramData(bool value, Session session)
        {
            bool returnValue = false;
            try
            {
                if (session != null)
                {
                    session.Log($"ZalbeTro DOCK : Settings for local machine is set to : {SettingsModel.InstallAppsInProgramData}");
                }
                try
                {
                    if (session != null)
                    {
                        session.Log("ZalbeTro DOCK : Setting for local machine");
                    }
                    using RegistryKey registryKey = GetDockSettingsKey(true, RegistryHive.LocalMachine, session);
                    if (registryKey != null)
                    {
                        CreateUpdateValueKey(registryKey, "InstallAppsInProgramData", value.ToString());
                        returnValue = true;
                    }
                    else
                    {
                        if (session != null)
                        {
                            session.Log(@"ZalbeTro DOCK : SetInstallAppsInProgramData : Could not access LocalMachine registry. In order to change this settings - Administrator rights are required and installation must be ""Run As Administrator"".");
                        }
                    }
                }
                catch
                {

                }
            }
            catch
            {

            }
            return returnValue;
        }

        /// <summary>
        /// Each intermediate key is disposed on leaving its using scope. Only the final "Dock" key
        /// is returned, and the caller is responsible for disposing it. Any level that cannot be
        /// opened or created makes the method log that level and return null. An exception anywhere
        /// in the chain also returns null.
        /// </summary>
        public static RegistryKey GetDockSettingsKey(bool writable, RegistryHive registryHive = RegistryHive.CurrentUser, Session session = null)
        {
            try
            {
                using RegistryKey BaseKey = GetBaseRegisterKey(registryHive);
                if (BaseKey != null)
                {

                    using RegistryKey Software = RetrieveCreateRegisterKey(BaseKey, RegistyConstants.Software, writable, session);
                    if (Software != null)
                    {
                        using RegistryKey Vendor = RetrieveCreateRegisterKey(Software, RegistyConstants.Owner, writable, session);
                        if (Vendor != null)
                        {
                            using RegistryKey dockMainSearchPath = RetrieveCreateRegisterKey(Vendor, RegistyConstants.LauncherName, writable, session);
                            if (dockMainSearchPath != null)
                            {
                                using RegistryKey revit = RetrieveCreateRegisterKey(dockMainSearchPath, AppInstallConstants.CurrentRevitVersion, writable, session);
                                if (revit != null)
                                {
                                    // This key is deliberately not in a using declaration, because
                                    // disposing it here would hand the caller a closed key.
                                    RegistryKey dock = RetrieveCreateRegisterKey(revit, "Dock", writable, session);
                                    return dock;
                                }
                                else
                                {
                                    if (session != null)
                                    {
                                        session.Log($"ZalbeTro DOCK: Dock {AppInstallConstants.CurrentRevitVersion} registry key not found");
                                    }
                                }
                            }
                            else
                            {
                                if (session != null)
                                {
                                    session.Log("ZalbeTro DOCK: Dock registry key not found");
                                }
                            }
                        }
                        else
                        {
                            if (session != null)
                            {
                                session.Log("ZalbeTro DOCK: Vendor registry key not found");
                            }
                        }
                    }
                    else
                    {
                        if (session != null)
                        {
                            session.Log("ZalbeTro DOCK: Software registry key not found");
                        }
                    }
                }
                else
                {
                    if (session != null)
                    {
                        session.Log("ZalbeTro DOCK: Base registry key not found");
                    }
                }
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// The date is stored with DateTime.ToString(), in current-culture format, which
        /// GetLattestNewsDate parses back with TryParse under the same culture.
        /// </summary>
        public static void SetLattestNewsDate(DateTime date)
        {
            try
            {
                // The default hive CurrentUser is used here, not SettingsModel.GetRegistryHive().
                using var registryKey = GetDockSettingsKey(true);
                CreateUpdateValueKey(registryKey, "LastNewsDate", date.ToString());
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the stored date, or DateTime.Now when the value cannot be parsed or any error
        /// occurs.
        /// </summary>
        public static DateTime GetLattestNewsDate()
        {
            try
            {
                using var registryKey = GetDockSettingsKey(true);
                var dateString = RegistryUtils.RetrieveRegisterValue(registryKey, "LastNewsDate");
                DateTime date = DateTime.Now;
                if (DateTime.TryParse(dateString, out date))
                {
                    return date;
                }
            }
            catch
            {

            }
            return DateTime.Now;
        }


        /// <summary>
        /// A null key or access error is swallowed, so the setting is silently left unchanged.
        /// </summary>
        public static void SetUseNetwork(bool useNetwork)
        {
            try
            {
                using var registryKey = GetDockSettingsKey(true, SettingsModel.GetRegistryHive());
                CreateUpdateValueKey(registryKey, "UseNetworkLicences", useNetwork.ToString());
            }
            catch
            {

            }
        }

        /// <summary>
        /// Unlike SetUseNetwork, this setter has no try block, so a null key or registry exception
        /// reaches the caller. The same holds for SetUpdatePermissions and SetDockDefaultVisible.
        /// </summary>
        public static void SetStoreTabVisible(bool value)
        {
            using var baseKey = GetDockSettingsKey(true, SettingsModel.GetRegistryHive());
            CreateUpdateValueKey(baseKey, "StoreTabVisible", value.ToString());
        }

        /// <summary>
        /// The string is stored as given. RetrieveEnumValue later falls back to the model value if
        /// it is not a valid UpdateAction.
        /// </summary>
        public static void SetUpdatePermissions(string value)
        {
            using var baseKey = GetDockSettingsKey(true, SettingsModel.GetRegistryHive());
            CreateUpdateValueKey(baseKey, "UpdateSettings", value);
        }

        public static void SetDockDefaultVisible(bool value)
        {
            using var baseKey = GetDockSettingsKey(true, SettingsModel.GetRegistryHive());
            CreateUpdateValueKey(baseKey, "DockDefaultVisible", value.ToString());
        }

        /// <summary>
        /// Opens the subkey with the requested access. When the subkey is absent, CreateSubKey
        /// creates it and returns it with write access whatever the writable flag says. Exceptions
        /// such as denied access are logged with their stack trace, and null is returned.
        /// </summary>
        private static RegistryKey RetrieveCreateRegisterKey(RegistryKey BaseKey, string KeyName, bool writable, Session session = null)
        {
            try
            {
                var key = BaseKey.OpenSubKey(KeyName, writable);
                bool keyFound = (key != null);
                if (session != null)
                {
                    session.Log($"ZalbeTro DOCK : Registry key {KeyName} was found : {keyFound}");
                }
                if (key != null)
                {
                    return key;
                }
                else
                {
                    // CreateSubKey needs write access on BaseKey. When the parent was opened
                    // read-only, this throws and the catch returns null.
                    key = BaseKey.CreateSubKey(KeyName);
                    return key;
                }
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key {KeyName} access error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the hive root and returns null on failure. When Revit is reported as "64-bit", the
        /// 64-bit view is requested explicitly so that a 32-bit process still reaches the 64-bit
        /// hive. Otherwise the process's default view is used.
        /// </summary>
        private static RegistryKey GetBaseRegisterKey(RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            try
            {
                if (SettingsModel.RevitBitVersion == "64-bit")
                {
                    return RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                else
                {
                    return RegistryKey.OpenBaseKey(registryHive, RegistryView.Default);
                }
            }
            catch
            {
                return null;
            }
        }



        /// <summary>
        /// SetValue with a string stores a REG_SZ value, the type RetrieveBoolValue and
        /// RetrieveEnumValue cast to. A null BaseKey throws NullReferenceException.
        /// </summary>
        public static void CreateUpdateValueKey(RegistryKey BaseKey, string KeyName, string value)
        {
            BaseKey.SetValue(KeyName, value);
        }


    }
}
