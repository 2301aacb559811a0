using System;
using System.IO;

namespace Ac.Utilities
{
    public static class HelperClass
    {
        /// <summary>
        /// The file of this assembly.
        /// </summary>
        public static Uri GetAssemblyPath()
        {
            return new Uri(typeof(HelperClass).Assembly.Location);
        }

        /// <summary>
        /// The folder that holds this assembly, ending in a separator.
        /// </summary>
        public static Uri GetInstallLocation()
        {
            return new Uri(Path.GetDirectoryName(typeof(HelperClass).Assembly.Location) + Path.DirectorySeparatorChar);
        }
    }
}
