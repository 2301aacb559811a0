/*
 * Base class for every test class here. Its constructor wipes the product's registry branch in
 * both hives, the per-user and machine install roots and the folder above SpAgent's configuration
 * folder, then restores the SettingsModel defaults, so each test starts from the same machine
 * state. Helpers build sessions from name=value pairs, read registry values, derive app GUIDs from
 * names, compile real MSI packages with wixl and write app store documents. Test parallelization
 * is turned off for the assembly because all tests share that registry, those folders and the
 * static settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using MsiAppInstaller.Models;
using MsiAppInstaller.Models.Appstore;
using Sp.Agent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MsiAppInstaller.Tests
{
    /// <summary>
    /// Clears what the product writes, and makes the installers, folders and sessions the tests run on.
    /// </summary>
    public abstract class TestData : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own fresh folder, and
        /// Dispose deletes it.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "MsiAppInstaller.Tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects what the sessions log, so tests can assert on messages.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();

        /// <summary>
        /// Static install roots for per-user and machine installs; their 2017 segment matches the
        /// host version the built apps target.
        /// </summary>
        protected static readonly string UserRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TOOLS 4 BIM", "2017");
        protected static readonly string MachineRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TOOLS 4 BIM", "2017");

        protected TestData()
        {
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                // The 64-bit view is opened so the branch deleted here is the one Value reads. The
                // false argument keeps a missing branch from throwing, and ?. covers a missing
                // Software key.
                RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey("Software", true)?.DeleteSubKeyTree("Ixvira", false);
            }
            // The third folder is two levels above the configuration folder SpAgent reports, so
            // stored licensing state is removed as well.
            foreach (var folder in new[] { UserRoot, MachineRoot, Path.GetDirectoryName(Path.GetDirectoryName(SpAgent.Product.GetConfigurationFolder("x"))) })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            // These statics persist across tests in the process, so they are reset to the values
            // other tests treat as defaults, such as UpdateAction.Allow.
            SettingsModel.InstallAppsInProgramData = false;
            SettingsModel.RunDockOnRevitStartup = true;
            SettingsModel.UseNetworkLicences = false;
            SettingsModel.StoreTabVisible = true;
            SettingsModel.UpdateActionSetting = UpdateAction.Allow;
            AppStoreSource.UseDefaultProxy = true;
            Directory.CreateDirectory(Folder);
        }

        public virtual void Dispose()
        {
            // The proxy and the certificate callback are process-wide statics, so they are cleared
            // to keep one test's local server from reaching the next test.
            WebRequest.DefaultWebProxy = null;
            ServicePointManager.ServerCertificateValidationCallback = null;
            Directory.Delete(Folder, true);
        }

        protected Session NewSession(params string[] pairs)
        {
            // Each pair is split at the first '=' only, so a value may itself contain '='. A
            // duplicate name makes ToDictionary throw, and a pair with no '=' fails on p[1]. With
            // no pairs the session gets an empty dictionary.
            return new Session(pairs.Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]), Log);
        }

        protected static string Value(RegistryHive hive, string key, string name)
        {
            // Keys are relative to the product's branch under Software. An empty key trims the
            // trailing backslash so the branch root itself opens. A missing key or a non-string
            // value gives null.
            using (var found = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey((@"Software\Ixvira\SmartRevit\" + key).TrimEnd('\\')))
            {
                return found?.GetValue(name) as string;
            }
        }

        /// <summary>
        /// The name's hash code in hex fills the last GUID group. Because string hash codes can
        /// differ between processes, the GUID is only stable within one run, which is enough
        /// because every test builds and checks in the same process.
        /// </summary>
        protected static string AppGuid(string name) => $"00000000-0000-0000-0000-{name.GetHashCode():x12}";

        /// <summary>
        /// An app installer as the install jobs read it: ProductName "name 2017", a Revit manifest, the app's DLL,
        /// AppId.txt and the Package file one folder up.
        /// </summary>
        protected string BuildApp(string name, string version, string folder = null)
        {
            // Sources are laid out under Folder/source/name exactly as the relative File paths in
            // the .wxs expect them.
            var source = Path.Combine(Folder, "source", name);
            Directory.CreateDirectory(Path.Combine(source, "bin"));
            File.WriteAllText(Path.Combine(source, "bin", name + ".addin"),
                $"<?xml version=\"1.0\"?><RevitAddIns><AddIn Type=\"Application\"><Assembly>./{name}.dll</Assembly></AddIn></RevitAddIns>");
            File.WriteAllText(Path.Combine(source, "bin", name + ".dll"), "dll");
            File.WriteAllText(Path.Combine(source, "bin", "AppId.txt"), name + "-component");
            // version needs at least three dot-separated parts: "17.2.5" gives major 17, minor 2
            // and build 5, and fewer parts throw.
            var parts = version.Split('.');
            File.WriteAllText(Path.Combine(source, "Package.xml"), $@"<?xml version=""1.0""?>
<Package>
  <Parameters><Parameter Key=""RibbonTabName"" Value=""TOOLS 4 BIM"" /></Parameters>
  <Components>
    <Component Id=""{name}-component"">
      <DisplayName>{name}</DisplayName>
      <Definition VersionMajor=""{parts[0]}"" />
      <VersionMinor>{parts[1]}</VersionMinor>
      <VersionBuild>{parts[2]}</VersionBuild>
      <Parameters>
        <Parameter Key=""AppGuid"" Value=""{AppGuid(name)}"" />
        <Parameter Key=""Status"" Value=""Released"" />
        <Parameter Key=""DocableIcon"" Value=""{name}.png"" />
        <Parameter Key=""AppCommercialType"" Value=""Commercial"" />
        <Parameter Key=""ToolGroup"" Value=""Structure"" />
      </Parameters>
    </Component>
  </Components>
</Package>");
            var wxs = Path.Combine(source, name + ".wxs");
            File.WriteAllText(wxs, $@"<?xml version=""1.0""?>
<Wix xmlns=""http://schemas.microsoft.com/wix/2006/wi"">
  <Product Id=""*"" Name=""{name} 2017"" Version=""{version}"" Manufacturer=""Ixvira"" UpgradeCode=""{AppGuid(name)}"" Language=""1033"">
    <Package InstallerVersion=""200"" Compressed=""yes"" />
    <Media Id=""1"" Cabinet=""app.cab"" EmbedCab=""yes"" />
    <Directory Id=""TARGETDIR"" Name=""SourceDir"">
      <Directory Id=""APPDIR"" Name=""{name}"">
        <Component Id=""Package"" Guid=""*""><File Id=""package"" Source=""Package.xml"" /></Component>
        <Directory Id=""BINDIR"" Name=""bin"">
          <Component Id=""Main"" Guid=""*"">
            <File Id=""addin"" Source=""bin/{name}.addin"" />
            <File Id=""dll"" Source=""bin/{name}.dll"" />
            <File Id=""appid"" Source=""bin/AppId.txt"" />
          </Component>
        </Directory>
      </Directory>
    </Directory>
    <Feature Id=""Main"" Level=""1""><ComponentRef Id=""Package"" /><ComponentRef Id=""Main"" /></Feature>
  </Product>
</Wix>");
            // The .msi goes to folder when one is given, otherwise to Folder. Its directory is
            // created for targets such as the store's apps path.
            var msi = Path.Combine(folder ?? Folder, name + ".msi");
            Directory.CreateDirectory(Path.GetDirectoryName(msi));
            // wixl runs with source as its working directory so the relative File sources resolve.
            // Standard error is read to the end before WaitForExit so a full pipe cannot stall the
            // process, and the text becomes the assert message on failure.
            using (var wixl = Process.Start(new ProcessStartInfo("wixl", $"-o \"{msi}\" \"{wxs}\"") { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = source }))
            {
                var error = wixl.StandardError.ReadToEnd();
                wixl.WaitForExit();
                Assert.True(wixl.ExitCode == 0, error);
            }
            return msi;
        }

        /// <summary>
        /// An app store document: the 2017 apps, each element text given as name=value pairs.
        /// </summary>
        protected static string StoreDocument(params IEnumerable<string>[] apps)
        {
            // Each pair is split on every '=' and only the text between the first and second '='
            // becomes the element's content, wrapped in an element named by the text before it.
            var items = apps.Select(app => "<AppDescription>"
                + string.Concat(app.Select(pair => pair.Split('=')).Select(p => $"<{p[0]}>{p[1]}</{p[0]}>"))
                + "</AppDescription>");
            // All apps go into one AvailableApps group marked RevitVersion 2017, the only group
            // the tests look up.
            return $"<?xml version=\"1.0\"?><AppStoreSource><AppsForRevit><AvailableApps RevitVersion=\"2017\"><Apps>{string.Concat(items)}</Apps></AvailableApps></AppsForRevit></AppStoreSource>";
        }
    }
}
