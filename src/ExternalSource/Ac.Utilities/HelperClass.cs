using System;
using System.IO;

namespace Ac.Utilities
{
    public static class HelperClass
    {
        /// <summary>
        /// The file this assembly was loaded from.
        /// </summary>
        public static Uri GetAssemblyPath()
        {
            return new Uri(typeof(HelperClass).Assembly.CodeBase);
        }

        /// <summary>
        /// The folder that holds this assembly, ending in a separator.
        /// </summary>
        public static Uri GetInstallLocation()
        {
            return new Uri(Path.GetDirectoryName(GetAssemblyPath().LocalPath) + Path.DirectorySeparatorChar);
        }
    }
}
