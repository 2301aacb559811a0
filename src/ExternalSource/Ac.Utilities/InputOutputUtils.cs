using System;
using System.IO;

namespace Ac.Utilities
{
    public static class InputOutputUtils
    {
        /// <summary>
        /// A new unique folder path under the temp folder; the caller creates it.
        /// </summary>
        public static string GetTemporaryPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        }

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }
    }
}
