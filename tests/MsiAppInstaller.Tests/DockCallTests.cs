/*
 * Checks the calls the Dock makes straight into the library. Options are written to the registry
 * and read back into the static SettingsModel, and the latest-news date is stored and read back.
 * It also checks that an app's visibility is rewritten in the registry, that DockConfig parses
 * installer session properties, and that UpdateAction values carry display descriptions. Each test
 * relies on the registry branch, folders and SettingsModel defaults that the TestData constructor
 * resets, not on the other tests.
 */
using System;
using System.ComponentModel;
using Ac.Dock.Api.Model.Apps;
using Microsoft.Win32;
using MsiAppInstaller.Controllers;
using MsiAppInstaller.Models;
using MsiAppInstaller.Services;
using Xunit;

namespace MsiAppInstaller.Tests
{
    /// <summary>
    /// The calls the Dock itself makes into the library.
    /// </summary>
    public class DockCallTests : TestData
    {
        [Fact]
        public void WrittenOptions_AreReadBack()
        {
            SettingsModel.InstallAppsInProgramData = true;
            SettingsModel.RunDockOnRevitStartup = false;
            SettingsModel.UseNetworkLicences = true;
            SettingsModel.StoreTabVisible = false;
            SettingsModel.UpdateActionSetting = UpdateAction.Auto;
            OptionsController.WriteOptionsToRegister();
            // Every flag is flipped after the write, so the asserts pass only if
            // RetrieveOptionsFromRegister overwrites SettingsModel with the stored values rather
            // than keeping what is in memory.
            SettingsModel.InstallAppsInProgramData = false;
            SettingsModel.RunDockOnRevitStartup = true;
            SettingsModel.UseNetworkLicences = false;
            SettingsModel.StoreTabVisible = true;
            SettingsModel.UpdateActionSetting = UpdateAction.Allow;

            OptionsController.RetrieveOptionsFromRegister();

            Assert.True(SettingsModel.InstallAppsInProgramData);
            Assert.False(SettingsModel.RunDockOnRevitStartup);
            Assert.True(SettingsModel.UseNetworkLicences);
            Assert.False(SettingsModel.StoreTabVisible);
            Assert.Equal(UpdateAction.Auto, SettingsModel.UpdateActionSetting);
        }

        [Fact]
        public void LattestNewsDate_IsReadBack()
        {
            var date = new DateTime(2017, 3, 14, 15, 9, 26);

            OptionsController.SetLattestNewsDate(date);

            Assert.Equal(date, OptionsController.GetLattestNewsDate());
        }

        [Fact]
        public void SetAppVisibility_ChangesTheRegisteredApp()
        {
            var app = new SmartRevitAppBase { AppGUID = AppGuid("Alpha"), AppName = "Alpha", Version = "17.2.5.0", Status = "Released",
                AppConfigLocation = Folder, AssemblyName = "Alpha.dll", RevitVersion = "2017", IsVisibleInAppWindow = true };
            // RegisterApp runs first so the app's key exists. SetAppVisibility then rewrites the
            // visibility value, which lands under HKCU Apps\2017\<guid> because RevitVersion is
            // 2017, stored as the string "False".
            new RegisterAppToRegistryController().RegisterApp(app);

            app.IsVisibleInAppWindow = false;
            RegisterAppToRegistryController.SetAppVisibility(app);

            Assert.Equal("False", Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid("Alpha")}", "IsVisibleInAppWindow"));
        }

        [Fact]
        public void DockConfig_ReadsTheSessionsProperties()
        {
            // STORETABVISIBILITY is not given, so the config keeps true for the store tab.
            // Lowercase "disallow" still parses to UpdateAction.Disallow.
            var session = NewSession("STARTDOCKONREVITSTARTUP=False", "INSTALLAPPSFORLOCALMACHINE=True", "UPDATESTATE=disallow",
                "NETWORKLICENSEPATH=http://licence.local/", "FLAG=true", "OTHER=1");

            var config = DockConfig.CreateFromWixSession(session);

            Assert.False(config.StartDockOnRevitStartup);
            Assert.True(config.StoreTabVisibility);
            Assert.True(config.InstallAppsInProgramData);
            Assert.Equal(UpdateAction.Disallow, config.UpdateSettings);
            Assert.Equal("http://licence.local/", config.NetworkLicensePath);
            // Only the text "true" reads as true: OTHER=1 gives false. The custom-action-data
            // lookup gives false for an absent property instead of throwing.
            Assert.True(DockConfig.GetBoolValueFromSession(session, "FLAG"));
            Assert.False(DockConfig.GetBoolValueFromSession(session, "OTHER"));
            Assert.True(DockConfig.GetBoolValueFromCustomActionDataByPropertyId(session, "FLAG"));
            Assert.False(DockConfig.GetBoolValueFromCustomActionDataByPropertyId(session, "MISSING"));
        }

        [Fact]
        public void UpdateActions_AreDescribedInTheUsersLanguage()
        {
            // The text is read by reflection from the DescriptionAttribute on the enum's Disallow
            // field.
            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(
                typeof(UpdateAction).GetField(nameof(UpdateAction.Disallow)), typeof(DescriptionAttribute));

            Assert.Equal("Never check for updates", attribute.Description);
        }
    }
}
