/*
 * Builds a SmartRevitAppBase for an app from the package XML found beside its main DLL or one
 * folder up. ReadAppForDeployment checks that the DLL exists, Load and LoadFromFile find and
 * deserialize the package, and ReadApp picks the component named in AppId.txt and copies its
 * parameters through the two GetParameter helpers. Errors are swallowed throughout; only
 * ReadAppForDeployment logs, and only when it is given a session.
 */
using System;
using System.IO;
using Ac.Dock.Api.Model.Apps;
using Ac.Products;
using Microsoft.Deployment.WindowsInstaller;

namespace MsiAppInstaller.Utils
{
    public class PackageReadUtils
    {
        public static SmartRevitAppBase ReadAppForDeployment(string fullPathToMainDll, Session session)
        {
            // Stays null when the DLL path does not exist, no package file is found, the component
            // is missing, or reading throws.
            SmartRevitAppBase result = null;
            try
            {
                if (File.Exists(fullPathToMainDll))
                {
                    string fileName;
                    var packageFromFile = Load(fullPathToMainDll, out fileName);

                    if (packageFromFile != null)
                        result = ReadApp(packageFromFile, fileName, fullPathToMainDll);
                    else if(session != null)
                        session.Log("ERROR ZalbeTro DOCK : App data for registry not found");
                }
            }
            catch (Exception e)
            {
                if(session != null)
                    session.Log($"ERROR ZalbeTro DOCK : App data for registry read error:\n{e.Message}.\nStack trace:\n{e.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// The component is looked up by the GUID text in AppId.txt next to the DLL; with no match
        /// the result is null.
        /// </summary>
        private static SmartRevitAppBase ReadApp(Package package, string pacakgeLocation, string fullPathToAddinDll)
        {
            SmartRevitAppBase result = null;
            try
            {
                if (package != null)
                {
                    var currentDirectory = Path.GetDirectoryName(fullPathToAddinDll);
                    var appGuid = File.ReadAllText(Path.Combine(currentDirectory, "AppId.txt"));
                    // Strips line breaks so a trailing newline in AppId.txt does not end up in the
                    // GUID used for the component lookup.
                    appGuid = appGuid.Replace(Environment.NewLine, "");
                    var component = package.Components.GetComponent(appGuid);

                    if (component != null)
                    {
                        result = new SmartRevitAppBase();

                        result.AppGUID = GetParameterFromComponent(component, "AppGuid");
                        result.AppConfigLocation = currentDirectory;
                        result.AppName = component.DisplayName;
                        result.Status = GetParameterFromComponent(component, "Status");
                        // The package-level ribbon tab name wins; the component's own value is
                        // used only when the package gives an empty or blank one.
                        result.RevitRibbon = GetParameterFromPackage(package, "RibbonTabName");
                        if (string.IsNullOrWhiteSpace(result.RevitRibbon))
                            result.RevitRibbon = GetParameterFromComponent(component, "RibbonTabName");

                        result.Version = $"{component.Definition.VersionMajor}.{component.VersionMinor}.{component.VersionBuild}.0";
                        result.RevitVersion = "20" + component.Definition.VersionMajor.ToString();
                        result.AssemblyLocation = fullPathToAddinDll;
                        result.ClassName = GetParameterFromComponent(component, "DocableMenuClass");
                        result.IconLocation = Path.Combine(currentDirectory, GetParameterFromComponent(component, "DocableIcon"));
                        result.AssemblyName = Path.GetFileName(fullPathToAddinDll);

                        // Enum properties are set only when the text parses; empty or unknown text
                        // leaves them as the new object had them.
                        var tempCommercial = GetParameterFromComponent(component, "AppCommercialType");
                        if (!string.IsNullOrWhiteSpace(tempCommercial))
                        {
                            AppCommercialType tempCommerceType;
                            if (Enum.TryParse(tempCommercial, out tempCommerceType))
                                result.AppCommerceType = tempCommerceType;
                        }
                        var toolGroupString = GetParameterFromComponent(component, "ToolGroup");
                        if (!string.IsNullOrWhiteSpace(toolGroupString))
                        {
                            ToolGroup toolGroup;
                            if (Enum.TryParse(toolGroupString, out toolGroup))
                                result.ToolGroup = toolGroup;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            // An exception after the object is created still returns it, with only the fields set
            // so far.
            return result;
        }

        /// <summary>
        /// Looks for Package.FileName in the DLL's folder, then in its parent; fileName ends as the
        /// last path tried, whether or not it loaded.
        /// </summary>
        private static Package Load(string assemblyLocation, out string fileName)
        {
            var directory = Path.GetDirectoryName(assemblyLocation);
            fileName = Path.Combine(directory, Package.FileName);
            var result = LoadFromFile(fileName);
            if (result == null)
            {
                var parendDirectory = Path.GetDirectoryName(directory);
                fileName = Path.Combine(parendDirectory, Package.FileName);
                result = LoadFromFile(fileName);
            }
            return result;
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be opened, or does not deserialize into a
        /// Package; in that last case the null cast fails on the next line and is caught.
        /// </summary>
        private static Package LoadFromFile(string filename)
        {
            Package result = null;
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Package));
                if (File.Exists(filename))
                {
                    var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                    try
                    {
                        result = serializer.Deserialize(fs) as Package;
                        result.LoadedFromFile = filename;
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        fs.Close();
                    }
                }
            }
            catch (Exception e)
            {
            }

            return result;
        }

        /// <summary>
        /// Returns the value of the parameter whose Key equals the name, or an empty string when
        /// there is none or the lookup throws, so callers test with IsNullOrWhiteSpace.
        /// </summary>
        public static string GetParameterFromComponent(Component currentComponent, string parameterName)
        {
            try
            {
                var parameter = currentComponent.Parameters.Find(x => x.Key == parameterName);
                if (parameter != null)
                    return parameter.Value;
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Same lookup over the package's own parameters, with the same empty-string result on a
        /// miss or an error.
        /// </summary>
        public static string GetParameterFromPackage(Package currentPackage, string parameterName)
        {
            try
            {
                var parameter = currentPackage.Parameters.Find(x => x.Key == parameterName);
                if (parameter != null)
                    return parameter.Value;
            }
            catch
            {
            }

            return "";
        }
    }
}
