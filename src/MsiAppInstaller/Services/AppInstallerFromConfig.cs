/*
 * Turns Windows Installer packages into registered add-in apps, either from local package paths or
 * from packages downloaded from the app store by keys taken from an installer file name. Each
 * package's ProductName and ProductVersion are read from its Property table and used to build a
 * per-app extraction folder. All packages are then unpacked in a single run of a helper
 * executable. Every extracted folder is searched for .addin manifests so that the assemblies they
 * name can be read and registered. Progress and status go to the installer session through Message
 * records. The download path also keeps the session and progress state in static fields, so
 * InstallAppsFromMsiFileName must set the session before the download helpers run.
 */
using Ac.Dock.Api.Model.Apps;
using Ac.Products;
using Ac.Utilities;
using Microsoft.Deployment.WindowsInstaller;
using MsiAppInstaller.Models;
using MsiAppInstaller.Models.Appstore;
using MsiAppInstaller.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace MsiAppInstaller.Services
{
    /// <summary>
    /// Stateless entry points apart from three static fields that carry the session and download
    /// progress between the download methods and their event handlers.
    /// </summary>
    public static class AppInstallerFromConfig
    {
        /// <summary>
        /// Set only by InstallAppsFromMsiFileName. DownloadAndInstallApps, DownloadApps,
        /// DownloadAppSync and the progress handler report through this field rather than their own
        /// session argument.
        /// </summary>
        static Session _session;
        /// <summary>
        /// Each path in msiFiles becomes an App whose FinalLocation is the package path. The
        /// resulting list is then handed to InstallApps. Packages that fail to read are logged and
        /// skipped, and the batch carries on.
        /// </summary>
        public static void InstallAppsFromFolder(Session session, string[] msiFiles)
        {
            try
            {
                var apps = new List<App>();
                // The progress bar is sized to one tick per file, and each loop pass adds one tick
                // whether or not the read succeeded.
                ResetProgressBar(session, msiFiles.Length);
                int count = 1;

                foreach (var item in msiFiles)
                {
                    try
                    {
                        // A read failure does not throw here; GetPropertyFromMSI returns "."
                        // instead. An exception in this block therefore comes from elsewhere, for
                        // example from logging or from building the App.
                        var appName = GetAppName(item);

                        var appVersion = GetProductVersion(item);

                        StatusMessage(session,
                            string.Format("Reading {0}... {1}//{2}", appName, count, msiFiles.Length),
                            InstallMessage.ActionData);

                        // New apps appear in the favourite tools tab and not in the ribbon;
                        // InstallApps later copies these two flags onto the registered app data.
                        var app = new App()
                        {
                            Name = appName,
                            FinalLocation = item,
                            File = Path.GetFileName(item),
                            IncludeInFavoriteToolsTab = true,
                            IncludeInRibbonMenu = false,
                        };
                        apps.Add(app);
                    }
                    catch (Exception e)
                    {
                        session?.Log($"ERROR : App read error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}\n{e}");
                    }

                    // Runs outside the inner try, so skipped files still advance the bar and the
                    // count. With 3 files, the status reads 1/3, 2/3 and 3/3.
                    IncrementProgressBar(session, 1);
                    count++;
                }
                // An empty ActionData message clears the per-file status text before extraction
                // starts.
                StatusMessage(session, "", InstallMessage.ActionData);

                if (!CollectionUtils.IsNullOrEmptyIList(apps))
                {
                    // The InstallAppsInProgramData setting chooses the root folder that
                    // InstallApps extracts under.
                    InstallApps(SettingsModel.InstallAppsInProgramData, apps, new RegisterAppToRegistryController(), session);
                }
            }
            catch (Exception e)
            {
                session?.Log($"ERROR : Installing additional apps error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}\n{e}");
            }
        }

        /// <summary>
        /// Despite the name, this reads *.xml files in the folder as InstallOptions and processes
        /// only the first one that deserializes to a non-null object. Files that fail or yield null
        /// are logged, and the next file is tried.
        /// </summary>
        public static void InstallAppsFromMsiFilesInFolder(Session session, string folder)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    var configFiles = Directory.GetFiles(folder, "*.xml");
                    if ((configFiles != null) && (configFiles.Length > 0))
                    {
                        foreach (var file in configFiles)
                        {
                            session?.Log($"ZalbeTro DOCK : Trying to read installation configuration file:{file}");

                            try
                            {
                                // The result goes through an "as" cast, so a file that
                                // deserializes to some other type is treated like an unreadable
                                // one.
                                var options = XmlSerializerUtils.DeserializeXmlFromPath(typeof(InstallOptions), file) as InstallOptions;

                                if (options != null)
                                {
                                    options.ProceedOptions(session, file);
                                    // Stops after the first usable configuration, so later XML
                                    // files in the folder are ignored even if they are valid.
                                    break;
                                }
                                else
                                {
                                    session?.Log($"ERROR : Could not open installation configuration file {file}");
                                }
                            }
                            catch (Exception e)
                            {
                                session?.Log($"ERROR : Could not open installation configuration file {file}. Error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
                            }
                        }
                    }
                }
                else
                {
                    // A blank or missing folder is only logged; nothing is thrown to the caller.
                    session?.Log($"ERROR : Installation call directory '{folder}' could not be found");
                }
            }
            catch (Exception e)
            {
                session?.Log($"ERROR : Installing additional apps error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Works in two phases. First, a target folder is worked out per package and all
        /// source/target pairs are passed to one extractor run. Then each extracted folder is
        /// scanned for .addin manifests, whose assemblies are read and registered through
        /// appRegisterController. A failure for one app is logged and does not stop the others.
        /// </summary>
        public static void InstallApps(
            bool installAppsInProgramData,
            List<App> appsMsiFiles,
            RegisterAppToRegistryController appRegisterController,
            Session session = null)
        {
            try
            {
                // Pairs each App with the folder it is expected to be extracted to. The second
                // phase reads this list, not the packages.
                var extractionResults = new List<Tuple<App, string>>();
                // Built up as a space-separated sequence of quoted pairs, "source" "target"
                // "source" "target", which becomes the extractor's whole command line.
                string filesForExtraction = "";
                foreach (var app in appsMsiFiles)
                {
                    try
                    {
                        var appName = GetAppName(app.FinalLocation);
                        // Only a trailing " <current version>" triggers the change, but Replace
                        // then removes every occurrence of it. If the constant were 2024, "Tool
                        // 2024" would become "Tool".
                        if (appName.EndsWith(" " + AppInstallConstants.CurrentRevitVersion))
                        {
                            appName = appName.Replace(" " + AppInstallConstants.CurrentRevitVersion, "");
                        }

                        // A package whose version cannot be read yields "." as the last path
                        // segment, so the path still combines.
                        var appVersion = GetProductVersion(app.FinalLocation);

                        // Target layout is root / tools folder / current version / app name /
                        // product version. The installAppsInProgramData flag selects the root.
                        var extractionLocationPath = Path.Combine(
                            AppInstallConstants.GetRooFolderForInstall(
                                installAppsInProgramData,
                                Environment.SpecialFolderOption.None),
                            AppInstallConstants.FolderDockTools,
                            AppInstallConstants.CurrentRevitVersion,
                            appName,
                            appVersion
                            );

                        session?.Log($"ZalbeTro DOCK : Adding app install path {extractionLocationPath}");

                        // The first pair is added without a leading space, and later pairs with
                        // one, so the arguments never begin with a space.
                        if (string.IsNullOrWhiteSpace(filesForExtraction))
                        {
                            filesForExtraction = "\"" + app.FinalLocation + "\" \"" + extractionLocationPath + "\"";
                        }
                        else
                        {
                            filesForExtraction += " \"" + app.FinalLocation + "\" \"" + extractionLocationPath + "\"";
                        }

                        // Only apps whose path was built reach extraction. An app that threw above
                        // is missing from both the argument string and this list.
                        extractionResults.Add(new Tuple<App, string>(app, extractionLocationPath));
                    }
                    catch (Exception e)
                    {
                        session?.Log($"ERROR ZalbeTro DOCK : App read error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
                    }
                }

                //extraction of msi apps
                if (!CollectionUtils.IsNullOrEmptyIList(extractionResults))
                {
                    // preparing for extraction
                    Process process = new Process();
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // The extractor is expected next to the installed files. LocalPath is
                    // concatenated directly, so it must already end with a separator.
                    process.StartInfo.FileName = ConstantsModel.InstallFolder.LocalPath + "MsiExtractor.exe";
                    session?.Log($"ZalbeTro DOCK : Starting extraction process with arguments\n {filesForExtraction}");
                    session?.Log($"ZalbeTro DOCK : Starting extraction process {process.StartInfo.FileName}");

                    process.StartInfo.Arguments = filesForExtraction;
                    // The "runas" verb asks Windows to start the extractor elevated. The window is
                    // hidden.
                    process.StartInfo.Verb = "runas";

                    process.Start();
                    // Blocks until the extractor exits. Its exit code is not checked; success is
                    // judged later only by whether each target folder exists.
                    process.WaitForExit();
                    session?.Log($"ZalbeTro DOCK : Extraction process completed");

                    //reading extracted files and instaling apps
                    if (!CollectionUtils.IsNullOrEmptyIList(extractionResults))
                    {
                        // Resets the bar to one tick per extracted app for the registration phase.
                        ResetProgressBar(session, extractionResults.Count);
                        int count = 1;
                        foreach (var extractedFileFolder in extractionResults)
                        {
                            StatusMessage(session,
                                string.Format("Installing {0}... {1}//{2}", extractedFileFolder.Item1.Name, count, extractionResults.Count),
                                InstallMessage.ActionData);

                            try
                            {
                                session?.Log($"ZalbeTro DOCK : Analyzing app directory : {extractedFileFolder.Item2}");

                                if (Directory.Exists(extractedFileFolder.Item2))
                                {
                                    session?.Log($"ZalbeTro DOCK : App directory exist: {extractedFileFolder.Item2}");
                                    // Searches the whole extracted tree, so one package can
                                    // register several add-ins, one per .addin file found.
                                    var files = Directory.GetFiles(extractedFileFolder.Item2, "*.addin", SearchOption.AllDirectories);
                                    if (files.Any())
                                    {
                                        try
                                        {
                                            foreach (var file in files)
                                            {
                                                session?.Log($"ZalbeTro DOCK : App Addin file found: {file}");
                                                // The Assembly element of the manifest names the
                                                // add-in's DLL. Its raw value is first used as a
                                                // search pattern below the manifest's folder.
                                                var assemblyFile = XmlSerializerUtils.RetrieveXmlElementValue(System.Xml.XmlReader.Create(file), "Assembly");
                                                var folder = Path.GetDirectoryName(file);
                                                var appAssembly = Directory.GetFiles(folder, assemblyFile, SearchOption.AllDirectories);

                                                if (appAssembly != null && appAssembly.Length > 0)
                                                {
                                                    // Drops the first two characters of the Assembly
                                                    // value before joining it to the manifest folder. A
                                                    // 12-character value keeps its last 10 characters.
                                                    assemblyFile = assemblyFile.Substring(2, assemblyFile.Length - 2);
                                                    var assemblyPath = Path.Combine(folder, assemblyFile);
                                                    session?.Log($"ZalbeTro DOCK : Reading app data: {assemblyPath}");
                                                    // A null result means the assembly could not be read
                                                    // as an app, and the package is logged instead of
                                                    // registered.
                                                    var appData = PackageReadUtils.ReadAppForDeployment(assemblyPath, session);
                                                    if (appData != null)
                                                    {
                                                        // Visibility comes from the App flags set by the
                                                        // caller, not from anything in the manifest.
                                                        appData.IsVisibleInAppWindow = extractedFileFolder.Item1.IncludeInFavoriteToolsTab;
                                                        appData.IsVisibleInRevitRibbon = extractedFileFolder.Item1.IncludeInRibbonMenu;
                                                        session?.Log($"ZalbeTro DOCK : Registering app {appData.AppName}");

                                                        // The controller is shared across all apps in the
                                                        // batch, so the session is assigned before each
                                                        // registration.
                                                        appRegisterController.session = session;
                                                        appRegisterController.RegisterApp(appData);
                                                    }
                                                    else
                                                    {
                                                        session?.Log($"ZalbeTro DOCK : App could not be read {extractedFileFolder.Item1.FinalLocation}");
                                                    }
                                                }
                                                else
                                                {
                                                    session?.Log($"ZalbeTro DOCK : Application's \"{extractedFileFolder.Item1.File}\" install error.\nAssembly file \"{assemblyFile}\" was not found.");
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            session?.Log($"ERROR : Installing additional apps error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
                                        }
                                    }
                                    else
                                    {
                                        // An existing folder without any .addin file counts as a
                                        // failed extraction for that app.
                                        session?.Log($"ERROR : Extracted app:\n{extractedFileFolder.Item1.File},\n'addin' file was not found in:\n{extractedFileFolder.Item2}");
                                    }
                                }
                                else
                                {
                                    session?.Log($"ERROR : Extracted app:\n{extractedFileFolder.Item1.File},\nfiles were not found in:\n{extractedFileFolder.Item2}");
                                }
                            }
                            catch (Exception e)
                            {
                                session?.Log($"ERROR : Installing additional apps error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
                            }
                            // Advances the bar once per app whatever the outcome, matching the
                            // total set by ResetProgressBar.
                            IncrementProgressBar(session, 1);
                            count++;
                        }
                        StatusMessage(session, "", InstallMessage.ActionData);
                    }
                }
            }
            catch (Exception e)
            {
                session?.Log($"ERROR : Installing additional apps error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Returns "." when the name cannot be read.
        /// </summary>
        public static string GetAppName(string fullPathtoMSi)
        {
            return GetPropertyFromMSI(fullPathtoMSi, "ProductName");
        }

        /// <summary>
        /// Returns "." when the version cannot be read.
        /// </summary>
        public static string GetProductVersion(string fullPathtoMSi)
        {
            return GetPropertyFromMSI(fullPathtoMSi, "ProductVersion");
        }

        /// <summary>
        /// Gets the property value in the MSI Database table
        /// </summary>
        /// <param name="fullPathtoMSi">Path to the MSI file</param>
        /// <param name="propertyName">Name of the property you want to retrieve</param>
        /// <returns>Value of the property if found otherwise "."</returns>
        public static string GetPropertyFromMSI(string fullPathtoMSi, string propertyName)
        {
            // "." is the fallback for any failure, including an unreadable file, a missing
            // Property table or a missing row.
            string result = ".";

            try
            {
                using (var database = new Database(fullPathtoMSi, DatabaseOpenMode.ReadOnly))
                {
                    // The property name is bound to the "?" marker through the Record passed to
                    // Execute, not spliced into the SQL text.
                    string sql = "SELECT Value FROM Property WHERE Property=?";
                    using View view = database.OpenView(sql);
                    view.Execute(new Record(propertyName));
                    using Record rec = view.Fetch();
                    // Fetch returns null when no row matches, so "." is returned for a property
                    // that is not defined.
                    if (rec != null)
                    {
                        result = rec.GetString(1);
                    }
                }
            }
            catch { }

            return result;
        }

        #region New functions for installing from ProceedApps()

        /// <summary>
        /// Takes the file name without its extension and splits it on '_'; each part is looked up
        /// as an app store key. The apps found are merged, de-duplicated, downloaded and installed.
        /// </summary>
        public static void InstallAppsFromMsiFileName(Session session, string msiName)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(msiName))
                {
                    // For "Setup_a_b_c.msi", the parts are "Setup", "a", "b" and "c". All four are
                    // then tried as keys, the first one included.
                    var fileArr = Path.GetFileNameWithoutExtension(msiName).Split('_');
                    // Names with fewer than four underscore-separated parts are treated as
                    // carrying no keys.
                    if (fileArr.Length >= 4)
                    {
                        // Stores the session for the download helpers and their progress handlers,
                        // which read only the static field.
                        _session = session;

                        var newApps = new AvailableApps()
                        {
                            RevitVersion = AppInstallConstants.CurrentRevitVersion,
                        };
                        foreach (var key in fileArr)
                        {
                            var loadedApps = AppStoreSource.GetAvailableAppsMerged(AppInstallConstants.CurrentRevitVersion, key, session);
                            if (loadedApps != null && !CollectionUtils.IsNullOrEmptyIList(loadedApps.Apps))
                            {
                                // A key counts only if every app it returns has an installer URL.
                                // One app without a URL discards the whole key.
                                if (loadedApps.Apps.All(x => !string.IsNullOrWhiteSpace(x.InstallerUrl)))
                                {
                                    session?.Log($"ZalbeTro DOCK : Install key :{key} found");

                                    foreach (var appDescription in loadedApps.Apps)
                                    {
                                        // An app is skipped if one already collected has the same
                                        // GUID or the same short name, so the first key to supply
                                        // an app wins.
                                        if (!newApps.Apps.Any(x => x.AppGUID == appDescription.AppGUID || x.AppShortName == appDescription.AppShortName))
                                        {
                                            newApps.Apps.Add(appDescription);
                                        }
                                    }
                                }
                            }
                        }
                        if (!CollectionUtils.IsNullOrEmptyIList(newApps.Apps)
                            && newApps.Apps.All(x => !string.IsNullOrWhiteSpace(x.InstallerUrl)))
                        {
                            session?.Log($"ZalbeTro DOCK : Apps download start");
                            DownloadAndInstallApps(newApps.Apps, session);
                        }
                        else
                        {
                            if (session != null)
                            {
                                session.Log($"ZalbeTro DOCK : No apps were found");
                            }
                        }
                    }
                    else
                    {
                        if (session != null)
                        {
                            session.Log($"ZalbeTro DOCK : No key found in installer name");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                session?.Log($"ERROR : Installing additional apps error message:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Downloads the apps and wraps each file that exists on disk as an App with tab-only
        /// visibility, then passes them to InstallApps. Status and installation use the static
        /// session rather than the session parameter.
        /// </summary>
        public static void DownloadAndInstallApps(List<AppDescription> apps, Session session)
        {
            // DownloadApps never returns null, so the loop is safe to run on an empty result.
            List<AppDescription> downLoadedApps = DownloadApps(session, apps);
            var downloadedApps = new List<App>();
            foreach (var app in downLoadedApps)
            {
                // Drops downloads whose path is null or whose file is gone. DownloadAppSync clears
                // the path when a transfer fails or is cancelled.
                if (File.Exists(app.InstallTempFilePath))
                {
                    var result = new App();
                    result.FinalLocation = app.InstallTempFilePath;
                    result.File = Path.GetFileName(app.InstallTempFilePath);
                    result.IncludeInFavoriteToolsTab = true;
                    result.IncludeInRibbonMenu = false;
                    result.Name = app.AppName;
                    result.Url = app.InstallerUrl;

                    downloadedApps.Add(result);
                }
            }
            if (!CollectionUtils.IsNullOrEmptyIList(downloadedApps))
            {
                if (session != null)
                {
                    session.Log($"ZalbeTro DOCK : Apps installation begins");
                }

                // Uses _session, so the status and the installation go to the session stored by
                // InstallAppsFromMsiFileName.
                StatusMessage(_session, $"Installing...", InstallMessage.ActionData);
                InstallApps(SettingsModel.InstallAppsInProgramData, downloadedApps, new RegisterAppToRegistryController(), _session);
            }
        }

        /// <summary>
        /// Returns the apps whose files were downloaded, or an empty list on no input, no usable
        /// URLs, temp folder failure or no successful download. Each download is attempted in turn,
        /// and per-app failures are silently skipped.
        /// </summary>
        public static List<AppDescription> DownloadApps(Session session, List<AppDescription> apps)
        {
            if (!CollectionUtils.IsNullOrEmptyIList(apps))
            {
                // Removes null entries and apps without URLs from the caller's list itself, not
                // from a copy.
                apps.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.InstallerUrl));

                if (!CollectionUtils.IsNullOrEmptyIList(apps))
                {
                    // All downloads of one call share this temporary folder.
                    var tempPath = InputOutputUtils.GetTemporaryPath();

                    try
                    {
                        Directory.CreateDirectory(tempPath);
                        if (Directory.Exists(tempPath))
                        {
                            var result = new List<AppDescription>();
                            foreach (var app in apps)
                            {
                                try
                                {
                                    if (session != null)
                                    {
                                        session.Log($"ZalbeTro DOCK : Downloading app {app.AppName}");
                                    }
                                    var downloaded = DownloadAppSync(app, tempPath);

                                    // Only apps with a path set and a file present are returned. A
                                    // failed transfer has its path cleared and falls out here.
                                    if (!string.IsNullOrWhiteSpace(downloaded.InstallTempFilePath) && InputOutputUtils.FileExists(downloaded.InstallTempFilePath))
                                    {
                                        StatusMessage(_session, $"{app.AppName} downloaded successfully", InstallMessage.ActionData);
                                        if (session != null)
                                        {
                                            session.Log($"ZalbeTro DOCK : App downloaded successfully {app.AppName}");
                                        }

                                        result.Add(downloaded);
                                    }
                                }
                                catch { }
                            }

                            if (!CollectionUtils.IsNullOrEmptyIList(result))
                            {
                                return result;
                            }
                        }
                    }
                    catch { }
                }
            }

            // Every failure path ends here, so callers get an empty list instead of null.
            return new List<AppDescription>();
        }

        /// <summary>
        /// Holds the "Downloading &lt;name&gt;" text so that the progress handler can add the
        /// percentage to it.
        /// </summary>
        static string _downloadedApp = "";
        /// <summary>
        /// Highest percentage reported so far for the current download. It is reset for each file,
        /// so only one download runs at a time.
        /// </summary>
        static int _progress = 0;
        /// <summary>
        /// Downloads one installer into tempFolder under the URL's file name and waits until the
        /// transfer finishes. The target path is written to app.InstallTempFilePath before the
        /// transfer starts and is set to null if it fails or is cancelled; the same object is
        /// returned.
        /// </summary>
        public static AppDescription DownloadAppSync(AppDescription app, string tempFolder)
        {
            // The bar gets 100 ticks, and HandleDownloadProgress adds at most one tick per
            // percentage rise.
            ResetProgressBar(_session, 100);
            _progress = 0;
            _downloadedApp = "";
            using (var webClient = new WebClient())
            {
                var url = app.InstallerUrl;
                var fileName = Path.GetFileName(url);

                var destinationFilePath = Path.Combine(tempFolder, fileName);
                // Any older file with the same name is deleted so that a leftover copy cannot be
                // mistaken for a fresh download.
                if (InputOutputUtils.FileExists(destinationFilePath))
                {
                    InputOutputUtils.DeleteFile(destinationFilePath);
                }

                if (!InputOutputUtils.FileExists(destinationFilePath))
                {
                    #region Set proxy
                    
                    try
                    {
                        // The default proxy returns the original address when the URL bypasses it.
                        // An explicit proxy with default credentials is used only when it maps the
                        // URL elsewhere. Errors leave the client's own proxy setting.
                        if (AppStoreSource.UseDefaultProxy && !Equals(WebRequest.DefaultWebProxy.GetProxy(new Uri(url)), url))
                        {
                            var proxy = new WebProxy(WebRequest.DefaultWebProxy.GetProxy(new Uri(url)), false);
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            webClient.Proxy = proxy;
                        }
                    }
                    catch { }
                    #endregion
                    
                    _downloadedApp = $"Downloading {app.AppName}";
                    StatusMessage(_session, _downloadedApp, InstallMessage.ActionData);                    
                    webClient.DownloadProgressChanged += HandleDownloadProgress;
                    // Registered before HandleDownloadComplete, so the path is cleared on error
                    // before the waiting thread is pulsed.
                    webClient.DownloadFileCompleted += (sender, args) => { if (args.Error != null || args.Cancelled) app.InstallTempFilePath = null; };
                    webClient.DownloadFileCompleted += HandleDownloadComplete;
                    var syncObject = new object();
                    // Set before the transfer starts, so a successful download leaves this path in
                    // place.
                    app.InstallTempFilePath = destinationFilePath;
                    // The lock is held while the async download starts, so the completion handler
                    // cannot pulse before Wait has released the lock. Without it, a fast
                    // completion could be missed and Wait would block for good.
                    lock (syncObject)
                    {
                        // syncObject is passed as the user state, which is how
                        // HandleDownloadComplete finds the object to pulse.
                        webClient.DownloadFileAsync(new Uri(url), destinationFilePath, syncObject);
                        Monitor.Wait(syncObject);
                    }
                }
                else
                {
                    app.InstallTempFilePath = destinationFilePath;
                }
            }

            return app;
        }

        /// <summary>
        /// Wakes the thread blocked in DownloadAppSync by pulsing the user-state object; it must be
        /// the object that thread is waiting on.
        /// </summary>
        public static void HandleDownloadComplete(object sender, AsyncCompletedEventArgs args)
        {
            lock (args.UserState)
            {
                Monitor.Pulse(args.UserState);
            }
        }

        /// <summary>
        /// Adds one tick and a "name... N%" status each time the percentage rises. Reports of 0, 3,
        /// 3 and 7 give two ticks, because equal values add nothing and a jump counts only once.
        /// </summary>
        public static void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs args)
        {
            try
            {
                if (_progress - args.ProgressPercentage < 0)
                {
                    _progress = args.ProgressPercentage;
                    StatusMessage(_session, $"{_downloadedApp}... {args.ProgressPercentage}%", InstallMessage.ActionData);
                    IncrementProgressBar(_session, 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Blocking variant that uses DownloadFile directly with no wait handshake. The path is set
        /// only when the file exists after the call, and a failed transfer throws to the caller.
        /// </summary>
        public static AppDescription DownloadAppSync1(AppDescription app, string tempFolder)
        {
            using (var webClient = new WebClient())
            {
                var url = app.InstallerUrl;
                var fileName = Path.GetFileName(url);
                var destinationFilePath = Path.Combine(tempFolder, fileName);

                if (InputOutputUtils.FileExists(destinationFilePath))
                {
                    InputOutputUtils.DeleteFile(destinationFilePath);
                }

                if (!InputOutputUtils.FileExists(destinationFilePath))
                {
                    #region Set proxy
                    
                    try
                    {
                        if (AppStoreSource.UseDefaultProxy && !Equals(WebRequest.DefaultWebProxy.GetProxy(new Uri(url)), url))
                        {
                            var proxy = new WebProxy(WebRequest.DefaultWebProxy.GetProxy(new Uri(url)), false);
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            webClient.Proxy = proxy;
                        }
                    }
                    catch { }
                    #endregion
                    
                    StatusMessage(_session, $"Downloading {app.AppName}", InstallMessage.ActionData);
                    webClient.DownloadProgressChanged += wc_DownloadProgressChangedTask;
                    // Blocks the calling thread until the transfer ends or throws.
                    webClient.DownloadFile(new Uri(url), destinationFilePath);
                    if (InputOutputUtils.FileExists(destinationFilePath))
                    {
                        app.InstallTempFilePath = destinationFilePath;
                    }
                }
                else
                {
                    app.InstallTempFilePath = destinationFilePath;
                }

            }
            return app;
        }

        /// <summary>
        /// Takes no action on progress events, so the blocking variant shows only its starting
        /// status message.
        /// </summary>
        public static void wc_DownloadProgressChangedTask(object sender, DownloadProgressChangedEventArgs e)
        {
        }
        #endregion

        #region Progress bar functions
        /// <summary>
        /// Update display of status bar message and write to the log.
        /// </summary>
        /// <param name="session">The current installer session.</param>
        /// <param name="status">Status message to display.</param>
        /// <param name="installMessageEnum">MSI internal installer message to use for display.</param>
        public static void StatusMessage(Session session, string status, InstallMessage installMessageEnum = InstallMessage.ActionData)
        {
            //status is the status message to be output
            Record rec = new Record(3);

            //progress alert template string
            rec[1] = "App download status";
            // Field 2 carries the text shown as the action's data. A null session makes the whole
            // call a no-op.
            rec[2] = status;
            rec[3] = "Incrementing";

            // With ActionData, the installer fills the current action's template with these
            // fields.
            session?.Message(installMessageEnum, rec);
        }

        /// <summary>
        /// This function is used to reset the progress bar back to its original state and prepare it with
        /// message and total number of statements to expect with a total array length of 0 (aka no progress meter action).
        /// </summary>
        /// <param name="session">The current installer session.</param>
        /// <param name="totalStatements">Progress bar total number of statements.</param>
        public static void ResetProgressBar(Session session, int totalStatements)
        {
            // Follows the installer progress message layout: field 1 = 0 resets the bar, field 2
            // is the total number of ticks, and field 3 = 0 moves forward.
            Record record = new Record(3);

            record[1] = 0;
            record[2] = totalStatements;
            record[3] = 0;

            // A null session makes the reset a no-op, so the methods also run outside an
            // installer.
            session?.Message(InstallMessage.Progress, record);
        }

        /// <summary>
        /// This function is used to increment the progress bar according to the new percentage.
        /// </summary>
        /// <param name="session">The current installer session.</param>
        /// <param name="progressPercentage">Progress bar amount to increment progress bar</param>
        public static void IncrementProgressBar(Session session, int progressPercentage)
        {
            // Field 1 = 2 is the installer's increment request. Field 2 is the number of ticks
            // added, not a percentage, despite the parameter name.
            Record record = new Record(3);

            record[1] = 2;
            record[2] = progressPercentage;
            record[3] = 0;

            // Each call adds progressPercentage ticks toward the total last set by
            // ResetProgressBar.
            session?.Message(InstallMessage.Progress, record);
        }
        #endregion
    }
}
