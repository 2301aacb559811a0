/*
 * Holds the dock settings an installer run supplies and applies them.
 * CreateFromWixCustomActionData and CreateFromWixSession read the same five keys, from a
 * CustomActionData collection or from session properties. Each key is read in its own try block,
 * so one bad value leaves only that setting at its default. SetDockAppearanceAndBehaviourSettings
 * then writes the flags through OptionsController and mirrors InstallAppsInProgramData into the
 * static SettingsModel. SetNetworkLicensePathAndRegister validates and saves the license path
 * before switching network use on. Errors caught here are logged to the session when it is
 * non-null and are not rethrown.
 */
using Ac.Utilities;
using Microsoft.Deployment.WindowsInstaller;
using MsiAppInstaller.Controllers;
using MsiAppInstaller.Services;
using System;
using System.Linq;

namespace MsiAppInstaller.Models
{
    public class DockConfig
    {
        /// <summary>
        /// Set only from a non-blank NETWORKLICENSEPATH value and stored untrimmed, so a value such
        /// as " ab " reaches the validation in SetNetworkLicensePath with its spaces.
        /// </summary>
        public string NetworkLicensePath { get; set; }

        /// <summary>
        /// These defaults apply when a key is missing, blank or unparseable: both visibility flags
        /// true, InstallAppsInProgramData false, and UpdateSettings left at default(UpdateAction).
        /// </summary>
        public bool StartDockOnRevitStartup = true;

        public bool StoreTabVisibility = true;

        /// <summary>
        /// Copied into SettingsModel.InstallAppsInProgramData by
        /// SetDockAppearanceAndBehaviourSettings, where it decides between the CurrentUser and
        /// LocalMachine registry hives.
        /// </summary>
        public bool InstallAppsInProgramData;

        public UpdateAction UpdateSettings;

        #region Methods

        /// <summary>
        /// Applies the four dock flags in separate try blocks, so an exception from one
        /// OptionsController call is logged and the next setting is still attempted.
        /// </summary>
        public void SetDockAppearanceAndBehaviourSettings(Session session)
        {
            try
            {
                if (session != null)
                {
                    session.Log($"ZalbeTro DOCK : Install for Local machine will be set to : { InstallAppsInProgramData }");
                }

                // SettingsModel.GetRegistryHive reads this flag, so it is set before
                // OptionsController is asked to store it. It is put back to false when that call
                // returns false, making CurrentUser the hive again; for example, true in the
                // config plus a failed store leaves the static flag false. If the call throws
                // instead, the catch below logs it and the flag stays as set.
                SettingsModel.InstallAppsInProgramData = InstallAppsInProgramData;
                
                if (!OptionsController.SetInstallAppsInProgramData(InstallAppsInProgramData, session))
                {
                    if (session != null)
                    {
                        session.Log($"ZalbeTro DOCK : Instal in local machine was not set");
                    }

                    SettingsModel.InstallAppsInProgramData = false;
                }
            }
            catch(Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings registry key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }


            try
            {
                // ToString gives the member name, such as "Allow", or the bare number when
                // UpdateSettings holds a value with no named member.
                OptionsController.SetUpdatePermissions(UpdateSettings.ToString());
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings registry key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }

            try
            {
                // Both flags are passed exactly as parsed; when neither key was supplied, both
                // calls receive true.
                OptionsController.SetStoreTabVisible(StoreTabVisibility);
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings registry key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }

            try
            {
                OptionsController.SetDockDefaultVisible(StartDockOnRevitStartup);
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings registry key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Saves the license path and turns on network licensing only when saving succeeds; a
        /// blank, invalid or unsaved path leaves network use untouched.
        /// </summary>
        public void SetNetworkLicensePathAndRegister(Session session)
        {
            try
            {
                // Both called methods catch their own exceptions, so this catch is reached only if
                // one of their logging calls throws.
                if(this.SetNetworkLicensePath(session))
                {
                    SetUseNetworkLicese(session);
                }
            }
            catch(Exception ex)
            {
                if(session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : License server network path set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}\n{ex.ToString()}");
                }
            }
        }

        /// <summary>
        /// Static and independent of NetworkLicensePath: it only tells OptionsController to use the
        /// network license, logging the full exception text on failure.
        /// </summary>
        public static void SetUseNetworkLicese(Session session)
        {
            try
            {
                OptionsController.SetUseNetwork(true);
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : Use License server network error:\n{ex.ToString()}");
                }
            }
        }

        /// <summary>
        /// Returns true only when all three steps pass: the path is non-blank,
        /// UriUtils.IsValidDistributorUrl accepts it, and DistributorRepository.SaveWithoutCheck
        /// reports success. A blank path returns false without any log line, while an invalid or
        /// unsaved one is logged first.
        /// </summary>
        public bool SetNetworkLicensePath(Session session)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(NetworkLicensePath))
                {
                    if (session != null)
                    {
                        session.Log($"ZalbeTro DOCK : Trying to set license server network path {NetworkLicensePath}");
                    }

                    // Validation comes before any save, so a path this check rejects is never
                    // passed to DistributorRepository.
                    if (UriUtils.IsValidDistributorUrl(NetworkLicensePath))
                    {
                        if (session != null)
                        {
                            session.Log($"ZalbeTro DOCK : License server network path {NetworkLicensePath} is valid");
                        }

                        // Only a true result here lets the caller enable network licensing; false
                        // is logged and falls through to the final return false.
                        if (DistributorRepository.SaveWithoutCheck(NetworkLicensePath, session))
                        {
                            return true;
                        }
                        else
                        {
                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : License server network path {NetworkLicensePath} was not set");
                            }
                        }
                    }
                    else
                    {
                        if (session != null)
                        {
                            session.Log($"ERROR ZalbeTro DOCK : License server network path {NetworkLicensePath} is invalid");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : License server network path set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}\n{ex.ToString()}");
                }
            }

            return false;
        }

        /// <summary>
        /// This method create DockConfig from Installer propertis set throw commandline
        /// </summary>
        public static DockConfig CreateFromWixCustomActionData(CustomActionData data, Session session)
        {
            // The object starts with the field defaults, and each key below overwrites its field
            // only when the value parses, so the returned config is never null.
            var config = new DockConfig();

            try
            {
                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : STARTDOCKONREVITSTARTUP");
                }

                try
                {
                    // Any exception while reading or parsing this key is caught by its own block
                    // and leaves StartDockOnRevitStartup at its default; the keys after it are
                    // still read.
                    var configValueStr = data["STARTDOCKONREVITSTARTUP"];

                    // A blank value counts as absent, so the default stays and no "key set" line
                    // is logged.
                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        bool val = true;

                        // bool.TryParse accepts "true" or "false" in any letter case, with
                        // surrounding spaces allowed. Values such as "1", "yes" or "on" fail, and
                        // the field keeps its default because the out value is not used on
                        // failure.
                        if (bool.TryParse(configValueStr, out val))
                        {
                            config.StartDockOnRevitStartup = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : STARTDOCKONREVITSTARTUP key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : STORETABVISIBILITY");
                }

                try
                {
                    var configValueStr = data["STORETABVISIBILITY"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        bool val = true;

                        if (bool.TryParse(configValueStr, out val))
                        {
                            config.StoreTabVisibility = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : STORETABVISIBILITY key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : INSTALLAPPSFORLOCALMACHINE");
                }


                try
                {
                    var configValueStr = data["INSTALLAPPSFORLOCALMACHINE"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        // Unlike the two flags above, this one defaults to false, so only an
                        // explicit "true" turns InstallAppsInProgramData on.
                        bool val = false;

                        if (bool.TryParse(configValueStr, out val))
                        {
                            config.InstallAppsInProgramData = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : INSTALLAPPSFORLOCALMACHINE key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : UPDATESTATE");
                }

                try
                {
                    // UPDATESTATE is the only key parsed as an enum, and its value is later passed
                    // by name to OptionsController.SetUpdatePermissions.
                    var configValueStr = data["UPDATESTATE"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        UpdateAction val = UpdateAction.Allow;

                        // With ignoreCase true, Enum.TryParse accepts member names in any letter
                        // case, such as "allow", and also plain numbers. On failure UpdateSettings
                        // keeps default(UpdateAction), not the Allow placeholder set above.
                        if (Enum.TryParse<UpdateAction>(configValueStr, true, out val))
                        {
                            config.UpdateSettings = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : UPDATESTATE key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }


                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : NETWORKLICENSEPATH");
                }

                try
                {
                    // The license path is taken as free text here; whether it is a usable address
                    // is decided later by SetNetworkLicensePath.
                    var configValueStr = data["NETWORKLICENSEPATH"];

                    if (!string.IsNullOrWhiteSpace(configValueStr) && !string.IsNullOrWhiteSpace(configValueStr.Trim()))
                    {
                        config.NetworkLicensePath = configValueStr;

                        if (session != null)
                        {
                            session.Log($"ZalbeTro DOCK : NETWORKLICENSEPATH key set to : {configValueStr}");
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    // Reached only when something outside the per-key try blocks throws, including
                    // a logging call inside one of their catch blocks.
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }



            // Returned even when the outer catch ran, holding whatever keys were parsed before the
            // failure.
            return config;
        }

        /// <summary>
        /// This method create DockConfig from Installer propertis set throw commandline
        /// </summary>
        public static DockConfig CreateFromWixSession(Session session)
        {
            // Same parsing as CreateFromWixCustomActionData, but each value comes from the
            // session's property indexer. With a null session every read throws and is caught per
            // key, so the defaults are returned.
            var config = new DockConfig();

            try
            {
                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : STARTDOCKONREVITSTARTUP");
                }

                try
                {
                    // Windows Installer returns empty text for a property that is not set, and the
                    // blank check below treats that as absent.
                    var configValueStr = session["STARTDOCKONREVITSTARTUP"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        bool val = true;

                        if (bool.TryParse(configValueStr, out val))
                        {
                            config.StartDockOnRevitStartup = val;
                            
                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : STARTDOCKONREVITSTARTUP key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : STORETABVISIBILITY");
                }

                try
                {
                    var configValueStr = session["STORETABVISIBILITY"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        bool val = true;

                        if (bool.TryParse(configValueStr, out val))
                        {
                            config.StoreTabVisibility = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : STORETABVISIBILITY key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : INSTALLAPPSFORLOCALMACHINE");
                }


                try
                {
                    var configValueStr = session["INSTALLAPPSFORLOCALMACHINE"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        bool val = false;

                        if (bool.TryParse(configValueStr, out val))
                        {
                            config.InstallAppsInProgramData = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : INSTALLAPPSFORLOCALMACHINE key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : UPDATESTATE");
                }

                try
                {
                    var configValueStr = session["UPDATESTATE"];

                    if (!string.IsNullOrWhiteSpace(configValueStr))
                    {
                        UpdateAction val = UpdateAction.Allow;

                        if (Enum.TryParse<UpdateAction>(configValueStr, true, out val))
                        {
                            config.UpdateSettings = val;

                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : UPDATESTATE key set to : {val}");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }


                if (session != null)
                {
                    session.Log("ZalbeTro DOCK : Parsing installer key : NETWORKLICENSEPATH");
                }

                try
                {
                    var configValueStr = session["NETWORKLICENSEPATH"];

                    if (!string.IsNullOrWhiteSpace(configValueStr) && !string.IsNullOrWhiteSpace(configValueStr.Trim()))
                    {
                        config.NetworkLicensePath = configValueStr;

                        if (session != null)
                        {
                            session.Log($"ZalbeTro DOCK : NETWORKLICENSEPATH key set to : {configValueStr}");
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                    }
                }

            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }



            return config;
        }

        /// <summary>
        /// Reads one session property as a bool. It returns false when the property is blank or
        /// unparseable, when reading throws, or when session is null, since the indexer then throws
        /// and the catch handles it. For example, "TRUE" gives true and "1" gives false.
        /// </summary>
        public static bool GetBoolValueFromSession(Session session, string propertyId)
        {
            bool isTrue = false;

            if (session != null)
            {
                session.Log($"ZalbeTro DOCK : Parsing installer key : {propertyId}");
            }

            try
            {
                var configValueStr = session[propertyId];

                if (!string.IsNullOrWhiteSpace(configValueStr))
                {
                    // TryParse writes false into isTrue when it fails, so an unparseable value
                    // still ends as false.
                    if (bool.TryParse(configValueStr, out isTrue))
                    {
                        if (session != null)
                        {
                            session.Log($"ZalbeTro DOCK : {propertyId} key set to : {isTrue}");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key {propertyId} get error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }

            return isTrue;
        }

        /// <summary>
        /// Same as GetBoolValueFromSession but reads session.CustomActionData, so it sees only keys
        /// packed into this action's custom action data; a session property of the same name is not
        /// consulted.
        /// </summary>
        public static bool GetBoolValueFromCustomActionDataByPropertyId(Session session, string propertyId)
        {
            bool isTrue = false;

            if (session != null)
            {
                session.Log($"ZalbeTro DOCK : Parsing installer key : {propertyId}");
            }

            try
            {
                var configValueStr = session.CustomActionData[propertyId];

                if (!string.IsNullOrWhiteSpace(configValueStr))
                {
                    if (bool.TryParse(configValueStr, out isTrue))
                    {
                        if (session != null)
                        {
                            session.Log($"ZalbeTro DOCK : {propertyId} key set to : {isTrue}");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : ZalbeTro Dock settings key {propertyId} get error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }

            // A false result stands both for a parsed "false" and for missing or bad input, and
            // the return value alone does not tell them apart.
            return isTrue;
        }
        #endregion
    }
}
