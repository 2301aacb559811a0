/*
 * Runs the store-backed install paths against a local AppStoreServer that serves files published
 * under Folder/store, reached by making it the default web proxy on the loopback address. The
 * constructor publishes a catalogue, an installer list and one autoinstall document per key. Tests
 * then check how AppStoreSource merges catalogue identity with installer URLs, and how
 * InstallAppsFromStore turns the keys in an installer's file name into downloads. Dispose disposes
 * the server before the base class clears the proxy, the certificate callback and the temp folder.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using AppStore;
using Ac.Dock.Api.Model.Apps;
using Microsoft.Win32;
using MsiAppInstaller.Models.Appstore;
using Xunit;

namespace MsiAppInstaller.Tests
{
    public class StoreJobTests : TestData
    {
        /// <summary>
        /// Base URL for installer downloads. The server maps each request's host and path onto a
        /// file under Folder/store, so the installer test builds its MSIs in the matching apps
        /// folder.
        /// </summary>
        private const string Installers = "https://appstore.dockstore.example/apps/";
        private readonly AppStoreServer _store;

        public StoreJobTests()
        {
            _store = new AppStoreServer(Path.Combine(Folder, "store"));
            // Start returns the port. Pointing the default proxy at it sends every WebRequest,
            // whatever its host name, to the local server.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", _store.Start());
            // A certificate that fails normal validation is accepted only when it equals the one
            // the local server issues for the requested host, which lets HTTPS to the store's host
            // names succeed.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors)
                => errors == SslPolicyErrors.None || certificate.Equals(_store.CertificateFor(((WebRequest)sender).RequestUri.Host));
            // Catalogue entries carry identity: GUID, name and commercial flags. The list and
            // autoinstall documents carry the installer URLs. Gamma is in the catalogue and under
            // KEYG but not in the list, and its installer is never built.
            Publish("appstore.dockstore.example/2014/t4rAppSourceNewDock.xml", StoreDocument(
                new[] { "AppShortName=alpha", "AppGUID=guid-a", "AppName=Alpha", "OnlyCommercial=true", "AppCommerceType=Commercial" },
                new[] { "AppShortName=beta", "AppGUID=guid-b", "AppName=Beta" },
                new[] { "AppShortName=gamma", "AppGUID=guid-c", "AppName=Gamma" }));
            Publish("api.dockstore.example/v1/products/dock/list", StoreDocument(
                new[] { "AppShortName=alpha", "InstallerUrl=" + Installers + "Alpha.msi" },
                new[] { "AppShortName=beta", "InstallerUrl=" + Installers + "Beta.msi" }));
            Publish("api.dockstore.example/v1/products/dock/autoinstall/2017/KEYA", StoreDocument(
                new[] { "AppShortName=alpha", "AppName=Alpha", "InstallerUrl=" + Installers + "Alpha.msi" }));
            Publish("api.dockstore.example/v1/products/dock/autoinstall/2017/KEYB", StoreDocument(
                new[] { "AppShortName=beta", "AppName=Beta", "InstallerUrl=" + Installers + "Beta.msi" }));
            Publish("api.dockstore.example/v1/products/dock/autoinstall/2017/KEYG", StoreDocument(
                new[] { "AppShortName=gamma", "AppName=Gamma", "InstallerUrl=" + Installers + "Gamma.msi" }));
        }

        /// <summary>
        /// Creates the directories for a path under Folder/store and writes text as that file's
        /// body, for the server to serve.
        /// </summary>
        private void Publish(string path, string text)
        {
            var file = Path.Combine(Folder, "store", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public override void Dispose()
        {
            _store.Dispose();
            base.Dispose();
        }

        [Fact]
        public void InstallAppsFromStore_InstallsTheAppsOfTheKeysInTheInstallersName()
        {
            var installers = Path.Combine(Folder, "store", "appstore.dockstore.example", "apps");
            BuildApp("Alpha", "17.2.5", installers);
            BuildApp("Beta", "17.1.0", installers);

            // The installer's file name carries the host version and then the keys. KEYA, KEYB and
            // KEYG are published but KEYC is not, so Alpha and Beta are installed and a search
            // error is logged for KEYC's lookup.
            CustomActions.InstallAppsFromStore(NewSession("ORIGINALDATABASE=" + Path.Combine(Folder, "Dock_2017_KEYA_KEYB_KEYC_KEYG.msi")));

            Assert.Equal("Alpha", Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid("Alpha")}", "AppName"));
            Assert.Equal("Beta", Value(RegistryHive.CurrentUser, $@"Apps\2017\{AppGuid("Beta")}", "AppName"));
            Assert.True(File.Exists(Path.Combine(UserRoot, "Alpha", "17.2.5", "Alpha", "bin", "Alpha.dll")));
            // Gamma's installer is not on the store: its failed download is not taken as an app
            Assert.DoesNotContain("App downloaded successfully Gamma", Log.ToString());
            Assert.Contains("app search error for https://api.dockstore.example/v1/products/dock/autoinstall/2017/KEYC", Log.ToString());
        }

        [Fact]
        public void InstallAppsFromStore_InstallsNothingWithoutKeys()
        {
            // Even with KEYA after the version, this name logs that no key was found. Nothing is
            // installed, so no per-user root folder is created.
            CustomActions.InstallAppsFromStore(NewSession("ORIGINALDATABASE=" + Path.Combine(Folder, "Dock_2017_KEYA.msi")));

            Assert.Contains("No key found in installer name", Log.ToString());
            Assert.False(Directory.Exists(UserRoot));
        }

        [Fact]
        public void GetAvailableAppsMerged_TakesTheStoresIdentityOfEachApp()
        {
            // The merge takes the key's autoinstall document for the installer URL. It fills GUID,
            // commercial flag and commerce type from the catalogue entry with the same short name,
            // since the autoinstall entry carries none of these.
            var apps = AppStoreSource.GetAvailableAppsMerged("2017", "KEYA", NewSession());

            var alpha = Assert.Single(apps.Apps);
            Assert.Equal("guid-a", alpha.AppGUID);
            Assert.True(alpha.OnlyCommercial);
            Assert.Equal(AppCommercialType.Commercial, alpha.AppCommerceType);
            Assert.Equal(Installers + "Alpha.msi", alpha.InstallerUrl);
            // A key with no published document gives null rather than an empty set.
            Assert.Null(AppStoreSource.GetAvailableAppsMerged("2017", "KEYC", NewSession()));
        }

        [Fact]
        public void GetAvailableApps_GivesTheCatalogueWithItsInstallers()
        {
            var apps = AppStoreSource.GetAvailableApps("2017");

            // The catalogue's order is kept and installer URLs are filled from the list by short
            // name. Gamma is absent from the list, so its URL stays null. A host version with no
            // group, or a missing list file, gives null.
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, apps.Apps.Select(x => x.AppName));
            Assert.Equal(new[] { Installers + "Alpha.msi", Installers + "Beta.msi", null }, apps.Apps.Select(x => x.InstallerUrl));
            Assert.Null(AppStoreSource.GetAvailableApps("2016"));
            File.Delete(Path.Combine(Folder, "store", "api.dockstore.example", "v1", "products", "dock", "list"));
            Assert.Null(AppStoreSource.GetAvailableApps("2017"));
        }

        [Fact]
        public void UpdateFromServer_TakesOnlyInstallersThatTheServerGives()
        {
            // A server entry replaces the installer URL only when its URL has text, so beta's
            // whitespace-only URL leaves "old" in place.
            var apps = new AvailableApps { Apps = { new AppDescription { AppShortName = "alpha", InstallerUrl = "old" }, new AppDescription { AppShortName = "beta", InstallerUrl = "old" } } };
            var server = new AvailableApps { Apps = { new AppDescription { AppShortName = "alpha", InstallerUrl = "new" }, new AppDescription { AppShortName = "beta", InstallerUrl = " " } } };

            AppStoreSource.UpdateFromServer(apps, server);

            Assert.Equal(new[] { "new", "old" }, apps.Apps.Select(x => x.InstallerUrl));
        }
    }
}
