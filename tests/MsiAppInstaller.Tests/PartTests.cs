/*
 * Tests, one at a time, the building blocks the install jobs rest on: reading MSI property tables,
 * deserializing Config.xml and store documents, creating registry paths and values, saving and
 * loading the install record, finding an app's Package.xml from its DLL, and checking distributor
 * URLs. Each test works in its own temporary Folder and in the registry branch TestData clears.
 * Several tests check the fallback for missing input: "." for a missing property or file, and null
 * for a wrong document root, a missing value, a null parent key or an unknown component id.
 */
using System.IO;
using System.Linq;
using Ac.Dock.AppRemover.Model.Install;
using Ac.Dock.AppRemover.Utils;
using Ac.Utilities;
using Microsoft.Win32;
using MsiAppInstaller.Models;
using MsiAppInstaller.Models.Appstore;
using MsiAppInstaller.Services;
using MsiAppInstaller.Utils;
using Xunit;

namespace MsiAppInstaller.Tests
{
    /// <summary>
    /// The parts the install jobs rest on.
    /// </summary>
    public class PartTests : TestData
    {
        [Fact]
        public void GetPropertyFromMSI_ReadsTheInstallersPropertyTable()
        {
            var msi = BuildApp("Alpha", "17.2.5");

            // GetAppName returns the full ProductName, "Alpha 2017", and GetProductVersion returns
            // the Version as written. A missing property and a nonexistent .msi both give "."
            // rather than null or an exception.
            Assert.Equal("Alpha 2017", AppInstallerFromConfig.GetAppName(msi));
            Assert.Equal("17.2.5", AppInstallerFromConfig.GetProductVersion(msi));
            Assert.Equal(".", AppInstallerFromConfig.GetPropertyFromMSI(msi, "ARPHELPLINK"));
            Assert.Equal(".", AppInstallerFromConfig.GetPropertyFromMSI(Path.Combine(Folder, "none.msi"), "ProductName"));
        }

        [Fact]
        public void ConfigurationFile_IsReadIntoInstallOptions()
        {
            var file = Path.Combine(Folder, "Config.xml");
            File.WriteAllText(file, @"<InstallOptions>
  <DockConfiguration><NetworkLicensePath>http://licence.local/</NetworkLicensePath><StartDockOnRevitStartup>false</StartDockOnRevitStartup><UpdateSettings>Auto</UpdateSettings></DockConfiguration>
  <DockAppOptions>
    <InstallTools><App><Name>Alpha</Name><File>Alpha.msi</File><IncludeInFavoriteToolsTab>true</IncludeInFavoriteToolsTab></App><App><Name>Beta</Name></App></InstallTools>
    <VisibleToolsInFavorites><App><Name>Alpha</Name></App></VisibleToolsInFavorites>
    <VisibleToolsInRevitRibbonMenu><App><Name>Beta</Name></App></VisibleToolsInRevitRibbonMenu>
  </DockAppOptions>
</InstallOptions>");

            // Only Alpha sets IncludeInFavoriteToolsTab. StoreTabVisibility is absent from the
            // XML, yet it reads back true.
            var options = (InstallOptions)XmlSerializerUtils.DeserializeXmlFromPath(typeof(InstallOptions), file);

            Assert.Equal("http://licence.local/", options.DockConfiguration.NetworkLicensePath);
            Assert.False(options.DockConfiguration.StartDockOnRevitStartup);
            Assert.True(options.DockConfiguration.StoreTabVisibility);
            Assert.Equal(UpdateAction.Auto, options.DockConfiguration.UpdateSettings);
            Assert.Equal(new[] { "Alpha", "Beta" }, options.DockAppOptions.InstallTools.Select(x => x.Name));
            Assert.True(options.DockAppOptions.InstallTools[0].IncludeInFavoriteToolsTab);
            Assert.Equal("Alpha.msi", options.DockAppOptions.InstallTools[0].File);
            Assert.Equal("Alpha", options.DockAppOptions.VisibleToolsInFavorites.Single().Name);
            Assert.Equal("Beta", options.DockAppOptions.VisibleToolsInRevitRibbonMenu.Single().Name);
            // A document whose root element is not InstallOptions deserializes to null rather than
            // throwing.
            Assert.Null(XmlSerializerUtils.DeserializeXml("<AppStoreSource />", typeof(InstallOptions)));
        }

        [Fact]
        public void StoreDocument_IsReadIntoAppStoreSource()
        {
            var source = (AppStoreSource)XmlSerializerUtils.DeserializeXml(
                StoreDocument(new[] { "AppShortName=alpha", "AppGUID=guid-a", "OnlyCommercial=true", "InstallerUrl=http://store/Alpha.msi" }),
                typeof(AppStoreSource));

            // Apps are grouped per host version, and FindAppByFeatureName matches the AppShortName
            // element.
            var alpha = source.AppsForRevit.Single(x => x.RevitVersion == "2017").FindAppByFeatureName("alpha");
            Assert.Equal("guid-a", alpha.AppGUID);
            Assert.True(alpha.OnlyCommercial);
            Assert.Equal("http://store/Alpha.msi", alpha.InstallerUrl);
        }

        [Fact]
        public void RetrieveCreateRegisterKey_CreatesThePathAndTellsItsLocation()
        {
            var location = "";

            // Each call opens or creates one subkey under the previous one and appends a backslash
            // and that name to location. Three nested calls therefore leave the full relative path
            // in location.
            var key = RegistryUtils.RetrieveCreateRegisterKey(
                RegistryUtils.RetrieveCreateRegisterKey(
                    RegistryUtils.RetrieveCreateRegisterKey(RegistryUtils.GetBaseRegisterKey(RegistryHive.CurrentUser), "Software", true, ref location),
                    "Ixvira", true, ref location),
                "SmartRevit", true, ref location);
            RegistryUtils.CreateUpdateValueKey(key, "Name", "value");

            Assert.Equal(@"\Software\Ixvira\SmartRevit", location);
            // Value with an empty key reads the branch root, because the trailing backslash is
            // trimmed from the built path.
            Assert.Equal("value", Value(RegistryHive.CurrentUser, "", "Name"));
            Assert.Equal("value", RegistryUtils.RetrieveRegisterValue(key, "Name"));
            Assert.Null(RegistryUtils.RetrieveRegisterValue(key, "Other"));
            // A null parent key gives null rather than throwing.
            Assert.Null(RegistryUtils.RetrieveCreateRegisterKey(null, "Apps", true, ref location));
        }

        [Fact]
        public void InstallInfo_IsSavedAndLoadedBack()
        {
            // Load reports the RegistryInstallInfo.xml path even when the file is missing, so the
            // same location can be handed to Save.
            Assert.Null(InstallInfo.Load(Folder, true, out var location));
            Assert.Equal(Path.Combine(Folder, "RegistryInstallInfo.xml"), location);
            var info = new InstallInfo();
            info.UsedRootRegistryKeys.Add("Software");
            info.AddedRegistryKeys.Add("guid-a");

            info.Save(location);

            var loaded = InstallInfo.Load(Folder, true, out location);
            Assert.Equal(new[] { "Software" }, loaded.UsedRootRegistryKeys);
            Assert.Equal(new[] { "guid-a" }, loaded.AddedRegistryKeys);
            // With false as the second argument, Load gives null even though the file now exists.
            Assert.Null(InstallInfo.Load(Folder, false, out location));
        }

        [Fact]
        public void ReadAppForDeployment_FindsThePackageBesideOrAboveTheDll()
        {
            // bin holds the DLL and an AppId.txt naming the component, and the first Package.xml
            // is placed one folder above bin.
            var bin = Path.Combine(Folder, "Alpha", "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "Alpha.dll"), "dll");
            File.WriteAllText(Path.Combine(bin, "AppId.txt"), "alpha-component");
            var package = @"<Package><Parameters><Parameter Key=""RibbonTabName"" Value=""Tab"" /></Parameters><Components>
  <Component Id=""alpha-component""><DisplayName>Alpha</DisplayName><Definition VersionMajor=""17"" /><VersionMinor>2</VersionMinor><VersionBuild>5</VersionBuild>
    <Parameters><Parameter Key=""AppGuid"" Value=""guid-a"" /><Parameter Key=""ToolGroup"" Value=""Mep"" /></Parameters></Component></Components></Package>";
            File.WriteAllText(Path.Combine(Folder, "Alpha", "Package.xml"), package);

            // The three reads run in order: first with only the upper Package.xml, then with one
            // beside the DLL, which takes precedence, then with AppId.txt naming a component no
            // package defines, which gives null.
            var above = PackageReadUtils.ReadAppForDeployment(Path.Combine(bin, "Alpha.dll"), NewSession());
            File.WriteAllText(Path.Combine(bin, "Package.xml"), package.Replace("guid-a", "guid-beside"));
            var beside = PackageReadUtils.ReadAppForDeployment(Path.Combine(bin, "Alpha.dll"), NewSession());
            File.WriteAllText(Path.Combine(bin, "AppId.txt"), "beta-component");
            var unknown = PackageReadUtils.ReadAppForDeployment(Path.Combine(bin, "Alpha.dll"), NewSession());

            Assert.Equal("guid-a", above.AppGUID);
            Assert.Equal("Alpha", above.AppName);
            // The version joins VersionMajor, VersionMinor and VersionBuild and adds a fourth part
            // of 0, so 17, 2 and 5 become 17.2.5.0.
            Assert.Equal("17.2.5.0", above.Version);
            Assert.Equal("2017", above.RevitVersion);
            Assert.Equal("Tab", above.RevitRibbon);
            Assert.Equal(bin, above.AppConfigLocation);
            Assert.Equal(Ac.Dock.Api.Model.Apps.ToolGroup.Mep, above.ToolGroup);
            Assert.Equal("guid-beside", beside.AppGUID);
            Assert.Null(unknown);
        }

        [Fact]
        public void IsValidDistributorUrl_TakesOnlyHttpAddresses()
        {
            // An https URL with a port and a path passes. An ftp scheme and a bare host name with
            // no scheme are both rejected.
            Assert.True(UriUtils.IsValidDistributorUrl("https://licence.local:8080/dist"));
            Assert.False(UriUtils.IsValidDistributorUrl("ftp://licence.local/"));
            Assert.False(UriUtils.IsValidDistributorUrl("licence.local"));
        }
    }
}
