/*
 * Runs the installer custom actions end to end against real MSI packages built by
 * TestData.BuildApp, then checks the registry values and install folders they leave.
 * SetDockSettings maps session properties to Dock settings, keeping defaults and logging when a
 * value cannot be read. InstallAppsFromConfig reads Config.xml from SOURCEDIR,
 * InstallAppsFromFolder installs the installers found in APPSFOLDER, and InstallApps works from an
 * App list with no session. Machine-wide results are read from HKLM and per-user ones from HKCU,
 * following the InstallAppsInProgramData choice in each case.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.Win32;
using MsiAppInstaller.Models;
using MsiAppInstaller.Models.Appstore;
using MsiAppInstaller.Services;
using Sp.Agent;
using Xunit;

namespace MsiAppInstaller.Tests
{
    public class InstallJobTests : TestData
    {
        [Fact]
        public void SetDockSettings_WritesEveryKeyAndTheLicenceServer()
        {
            // INSTALLAPPSFORLOCALMACHINE=true sends the settings to HKLM.
            // STARTDOCKONREVITSTARTUP=false is stored as DockDefaultVisible False. A valid network
            // path both sets UseNetworkLicences and becomes SpAgent's distributor base URI.
            var result = CustomActions.SetDockSettings(NewSession("STARTDOCKONREVITSTARTUP=false", "STORETABVISIBILITY=false",
                "INSTALLAPPSFORLOCALMACHINE=true", "UPDATESTATE=auto", "NETWORKLICENSEPATH=http://licence.local:8080/"));

            Assert.Equal(Microsoft.Deployment.WindowsInstaller.ActionResult.Success, result);
            Assert.Equal("True", Value(RegistryHive.LocalMachine, @"2017\Dock", "InstallAppsInProgramData"));
            Assert.Equal("Auto", Value(RegistryHive.LocalMachine, @"2017\Dock", "UpdateSettings"));
            Assert.Equal("False", Value(RegistryHive.LocalMachine, @"2017\Dock", "StoreTabVisible"));
            Assert.Equal("False", Value(RegistryHive.LocalMachine, @"2017\Dock", "DockDefaultVisible"));
            Assert.Equal("True", Value(RegistryHive.LocalMachine, @"2017\Dock", "UseNetworkLicences"));
            Assert.Equal("http://licence.local:8080/", SpAgent.Configuration.DistributorBaseUri.ToString());
        }

        [Fact]
        public void SetDockSettings_KeepsDefaultsForValuesItCannotRead()
        {
            // "yes" is not a readable boolean and "Sometimes" is not an UpdateAction, so defaults
            // stay. InstallAppsInProgramData is recorded as False under HKLM while the other
            // settings go to HKCU. The path has no scheme, so it is logged as invalid,
            // UseNetworkLicences is never written and no distributor URI is set.
            CustomActions.SetDockSettings(NewSession("STARTDOCKONREVITSTARTUP=yes", "UPDATESTATE=Sometimes", "NETWORKLICENSEPATH=licence.local"));

            Assert.Equal("False", Value(RegistryHive.LocalMachine, @"2017\Dock", "InstallAppsInProgramData"));
            Assert.Equal("Allow", Value(RegistryHive.CurrentUser, @"2017\Dock", "UpdateSettings"));
            Assert.Equal("True", Value(RegistryHive.CurrentUser, @"2017\Dock", "DockDefaultVisible"));
            Assert.Equal("True", Value(RegistryHive.CurrentUser, @"2017\Dock", "StoreTabVisible"));
            Assert.Null(Value(RegistryHive.CurrentUser, @"2017\Dock", "UseNetworkLicences"));
            Assert.Contains("License server network path licence.local is invalid", Log.ToString());
            Assert.Null(SpAgent.Configuration.DistributorBaseUri);
        }

        [Fact]
        public void InstallAppsFromConfig_AppliesTheSettingsAndInstallsTheListedApps()
        {
            // Alpha's installer sits in an apps subfolder and Beta's in the root, matching the
            // File paths in the config. Gamma is listed but has no .msi, so the job skips it and
            // still installs the rest.
            BuildApp("Alpha", "17.2.5", Path.Combine(Folder, "apps"));
            BuildApp("Beta", "17.1.0");
            File.WriteAllText(Path.Combine(Folder, "Config.xml"), @"<?xml version=""1.0""?>
<InstallOptions>
  <DockConfiguration>
    <StoreTabVisibility>false</StoreTabVisibility>
    <InstallAppsInProgramData>true</InstallAppsInProgramData>
    <UpdateSettings>Disallow</UpdateSettings>
  </DockConfiguration>
  <DockAppOptions>
    <InstallTools>
      <App><Name>Alpha</Name><File>apps/Alpha.msi</File></App>
      <App><Name>Beta</Name><File>Beta.msi</File></App>
      <App><Name>Gamma</Name><File>apps/Gamma.msi</File></App>
    </InstallTools>
    <VisibleToolsInFavorites><App><Name>Alpha</Name></App></VisibleToolsInFavorites>
    <VisibleToolsInRevitRibbonMenu><App><Name>Beta</Name></App></VisibleToolsInRevitRibbonMenu>
  </DockAppOptions>
</InstallOptions>");

            // SOURCEDIR is the folder holding Config.xml, and the File paths in the config are
            // resolved relative to it.
            CustomActions.InstallAppsFromConfig(NewSession("SOURCEDIR=" + Folder));

            Assert.Equal("Disallow", Value(RegistryHive.LocalMachine, @"2017\Dock", "UpdateSettings"));
            Assert.Equal("False", Value(RegistryHive.LocalMachine, @"2017\Dock", "StoreTabVisible"));
            // The config sets InstallAppsInProgramData, so Alpha is installed under the common
            // application data root and registered under HKLM. Its AppConfiguration is the bin
            // folder that holds the DLL and the install record.
            var alphaFolder = Path.Combine(MachineRoot, "Alpha", "17.2.5", "Alpha", "bin");
            var alpha = $@"Apps\2017\{AppGuid("Alpha")}";
            Assert.True(File.Exists(Path.Combine(alphaFolder, "Alpha.dll")));
            Assert.True(File.Exists(Path.Combine(alphaFolder, "RegistryInstallInfo.xml")));
            Assert.Equal("Alpha", Value(RegistryHive.LocalMachine, alpha, "AppName"));
            Assert.Equal("17.2.5.0", Value(RegistryHive.LocalMachine, alpha, "Version"));
            Assert.Equal("Released", Value(RegistryHive.LocalMachine, alpha, "Status"));
            Assert.Equal("Commercial", Value(RegistryHive.LocalMachine, alpha, "AppCommerceType"));
            Assert.Equal(alphaFolder, Value(RegistryHive.LocalMachine, alpha, "AppConfiguration"));
            Assert.Equal("Alpha.dll", Value(RegistryHive.LocalMachine, alpha, "AssemblyName"));
            Assert.Equal("Structure", Value(RegistryHive.LocalMachine, alpha, "ToolGroup"));
            // An app named in VisibleToolsInFavorites gets IsVisibleInAppWindow "true" in
            // lowercase and the others get "False". The ribbon list sets RevitToolbarIsVisible the
            // same way, as Beta shows.
            Assert.Equal("true", Value(RegistryHive.LocalMachine, alpha, "IsVisibleInAppWindow"));
            Assert.Equal("False", Value(RegistryHive.LocalMachine, alpha, "RevitToolbarIsVisible"));
            var beta = $@"Apps\2017\{AppGuid("Beta")}";
            Assert.Equal("False", Value(RegistryHive.LocalMachine, beta, "IsVisibleInAppWindow"));
            Assert.Equal("true", Value(RegistryHive.LocalMachine, beta, "RevitToolbarIsVisible"));
            Assert.True(Directory.Exists(Path.Combine(MachineRoot, "Beta", "17.1.0")));
            Assert.False(Directory.Exists(Path.Combine(MachineRoot, "Gamma")));
        }

        [Fact]
        public void InstallAppsFromFolder_InstallsEachInstallerVisibleInFavoritesOnly()
        {
            BuildApp("Alpha", "17.2.5");
            BuildApp("Beta", "17.1.0");

            // No config file is used here. Each installer is installed per user, shown in
            // favourites and kept off the toolbar.
            CustomActions.InstallAppsFromFolder(NewSession("APPSFOLDER=" + Folder));

            foreach (var name in new[] { "Alpha", "Beta" })
            {
                Assert.Equal(name, Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid(name)}", "AppName"));
                Assert.Equal("True", Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid(name)}", "IsVisibleInAppWindow"));
                Assert.Equal("False", Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid(name)}", "RevitToolbarIsVisible"));
            }
            Assert.True(File.Exists(Path.Combine(UserRoot, "Beta", "17.1.0", "Beta", "bin", "Beta.dll")));
        }

        [Fact]
        public void InstallApps_InstallsWithoutASession()
        {
            var msi = BuildApp("Alpha", "17.2.5");

            // FinalLocation carries the full .msi path, so no session or source folder is needed.
            // Passing false gives a per-user install, which is why the app appears under HKCU.
            AppInstallerFromConfig.InstallApps(false, new List<App> { new App { Name = "Alpha", FinalLocation = msi, File = "Alpha.msi" } },
                new RegisterAppToRegistryController());

            Assert.Equal("Alpha", Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid("Alpha")}", "AppName"));
        }
    }
}
