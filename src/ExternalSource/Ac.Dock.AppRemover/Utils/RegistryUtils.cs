using Ac.Dock.AppRemover.Model;
using Microsoft.Win32;

namespace Ac.Dock.AppRemover.Utils
{
    public static class RegistryUtils
    {
        public static RegistryKey GetBaseRegisterKey(RegistryHive registryHive)
        {
            return RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
        }

        /// <summary>
        /// Opens or creates the subkey name of parent and appends "\name" to location; null where it can't.
        /// </summary>
        public static RegistryKey RetrieveCreateRegisterKey(RegistryKey parent, string name, bool writable, ref string location)
        {
            try
            {
                var key = parent.OpenSubKey(name, writable) ?? parent.CreateSubKey(name);
                location += @"\" + name;
                return key;
            }
            catch
            {
                return null;
            }
        }

        public static void CreateUpdateValueKey(RegistryKey key, string name, string value)
        {
            key.SetValue(name, value);
        }

        /// <summary>
        /// The string value of that name; null where it is absent.
        /// </summary>
        public static string RetrieveRegisterValue(RegistryKey key, string name)
        {
            return key.GetValue(name) as string;
        }

        /// <summary>
        /// The key of an app: Software\Ixvira\SmartRevit\Apps\revitVersion\appGuid; null where there is none.
        /// </summary>
        public static RegistryKey GetAppRegistryKey(RegistryHive registryHive, string revitVersion, string appGuid, bool writable)
        {
            var path = string.Join(@"\", RegistyConstants.Software, RegistyConstants.Owner, RegistyConstants.LauncherName,
                RegistyConstants.Apps, revitVersion, appGuid);
            return GetBaseRegisterKey(registryHive).OpenSubKey(path, writable);
        }
    }
}
