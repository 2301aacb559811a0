/*
 * Carries three optional lists of App entries that control extra tool installation and visibility.
 * ProceedDockAppOptions is the entry point and always runs two steps in a fixed order. First, if
 * InstallTools has entries, each tool file is located and the ones found are passed to
 * AppInstallerFromConfig.InstallApps. Second, the two visibility lists go to the static registry
 * method on RegisterAppToRegistryController. The Session is optional and is used only for logging,
 * and errors in either step are logged rather than thrown.
 */
using Ac.Utilities;
using Microsoft.Deployment.WindowsInstaller;
using MsiAppInstaller.Services;
using System;
using System.Collections.Generic;
using System.IO;

namespace MsiAppInstaller.Models
{
    /// <summary>
    /// Any of the three lists may be null or empty, and every method here tests them with
    /// CollectionUtils before using them.
    /// </summary>
    public class DockAppOpt
    {
        public List<App> InstallTools { get; set; }
        public List<App> VisibleToolsInFavorites { get; set; }
        public List<App> VisibleToolsInRevitRibbonMenu { get; set; }

        public DockAppOpt()
        {

        }

        /// <summary>
        /// Installation runs before the visibility step, and the visibility step only touches apps
        /// whose registry keys exist when it runs. The directory is the base folder for tool paths
        /// that do not resolve on their own, and the visibility step runs even when InstallTools is
        /// empty.
        /// </summary>
        internal void ProceedDockAppOptions(Session session, string directory)
        {
            if (!CollectionUtils.IsNullOrEmptyIList(InstallTools))
            {
                if (session != null)
                    session.Log(string.Format("ZalbeTro DOCK : Reading tools for additional installation"));
                InstallToolsFromList(session, directory);
            }
            SetVisibleInFavoritesAndRibbonMenu(session, directory);
        }

        /// <summary>
        /// Does nothing unless at least one visibility list has entries, and the log message is
        /// chosen by which lists are filled.
        /// </summary>
        private void SetVisibleInFavoritesAndRibbonMenu(Session session, string directory)
        {
            if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInFavorites)
                || !CollectionUtils.IsNullOrEmptyIList(VisibleToolsInRevitRibbonMenu))
            {
                if (session != null)
                {
                    if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInFavorites)
                        && !CollectionUtils.IsNullOrEmptyIList(VisibleToolsInRevitRibbonMenu))
                    {
                        if (session != null)
                            session.Log(string.Format("ZalbeTro DOCK : Setting apps visible in 'Favorite Tools' and 'Revit ribbon menu'"));
                    }
                    else if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInFavorites))
                    {
                        if (session != null)
                            session.Log(string.Format("ZalbeTro DOCK : Setting apps visible in 'Favorite Tools'"));
                    }
                    else if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInRevitRibbonMenu))
                    {
                        if (session != null)
                            session.Log(string.Format("ZalbeTro DOCK : Setting apps visible in 'Revit ribbon menu'"));
                    }
                }
                // The static method receives both lists as they are, and a null or empty list
                // simply matches no app there.
                try
                {
                    RegisterAppToRegistryController.SetVisibleInFavoritesAndRibbonMenu(session, VisibleToolsInFavorites, VisibleToolsInRevitRibbonMenu);
                }
                catch (Exception ex)
                {
                    if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInFavorites)
                        && !CollectionUtils.IsNullOrEmptyIList(VisibleToolsInRevitRibbonMenu))
                    {
                        if (session != null)
                            session.Log(string.Format("ZalbeTro DOCK : Setting apps visibility in 'Favorite Tools' and 'Revit ribbon menu' error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
                    }
                    else if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInFavorites))
                    {
                        if (session != null)
                            session.Log(string.Format("ZalbeTro DOCK : Setting apps visibility in 'Favorite Tools' error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
                    }
                    else if (!CollectionUtils.IsNullOrEmptyIList(VisibleToolsInRevitRibbonMenu))
                    {
                        if (session != null)
                            session.Log(string.Format("ZalbeTro DOCK : Setting apps visibility in 'FRevit ribbon menu' error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds validTools from entries whose File can be found, sets FinalLocation on each, and
        /// hands the whole set to the installer in one call.
        /// </summary>
        private void InstallToolsFromList(Session session, string configDirectory)
        {
            if (!CollectionUtils.IsNullOrEmptyIList(InstallTools))
            {
                try
                {
                    List<App> validTools = new List<App>();
                    foreach (App tool in InstallTools)
                    {
                        // Null entries and entries with an empty File are skipped without a log
                        // line.
                        if (tool != null && !string.IsNullOrEmpty(tool.File))
                        {
                            string relativeFileToBeChecked = "";
                            try
                            {
                                if (session != null)
                                    session.Log(string.Format("ZalbeTro DOCK : Reading File - {0}", tool.File));
                                // File is tried as given first (absolute, or relative to the
                                // working directory), and only then under configDirectory. For
                                // example, File "Tools\x.bundle" with configDirectory "C:\Cfg"
                                // becomes "C:\Cfg\Tools\x.bundle". If File is already rooted,
                                // Path.Combine returns File unchanged.
                                if (!File.Exists(tool.File) && !string.IsNullOrWhiteSpace(configDirectory))
                                {
                                    relativeFileToBeChecked = Path.Combine(configDirectory, tool.File);
                                    if (File.Exists(relativeFileToBeChecked))
                                    {
                                        if (session != null)
                                            session.Log(string.Format("ZalbeTro DOCK : Adding File - {0} for install", relativeFileToBeChecked));
                                        // FinalLocation stores the path that was actually found,
                                        // which may differ from File.
                                        tool.FinalLocation = relativeFileToBeChecked;
                                        validTools.Add(tool);
                                    }
                                }
                                else if (File.Exists(tool.File))
                                {
                                    if (session != null)
                                        session.Log(string.Format("ZalbeTro DOCK : Adding File - {0} for install", tool.File));
                                    tool.FinalLocation = tool.File;
                                    validTools.Add(tool);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (session != null)
                                    session.Log(string.Format("ERROR ZalbeTro DOCK : Additional app read error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
                            }
                        }
                    }
                    // InstallApps is called only when at least one tool was found.
                    if (!CollectionUtils.IsNullOrEmptyIList(validTools))
                    {
                        // The install target follows the SettingsModel.InstallAppsInProgramData
                        // flag, and a new registry controller is created for each call.
                        AppInstallerFromConfig.InstallApps(SettingsModel.InstallAppsInProgramData, validTools, new RegisterAppToRegistryController(), session);
                    }
                }
                catch (Exception ex)
                {
                    if (session != null)
                        session.Log(string.Format("ERROR ZalbeTro DOCK : Installing additional apps error message:\n{0}.\nStack trace:\n{1}", ex.Message, ex.StackTrace));
                }
            }
        }
    }
}
