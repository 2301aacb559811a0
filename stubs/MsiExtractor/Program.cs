// Stand-in for MsiExtractor.exe, which MsiAppInstaller starts with quoted pairs "<msi>" "<destination>":
// extracts each package's files into its destination by handing on to msitools' `msiextract -C`.
using System;
using System.Diagnostics;
using System.IO;

namespace MsiExtractor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var failed = 0;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                Directory.CreateDirectory(args[i + 1]);
                var start = new ProcessStartInfo("msiextract", $"-C \"{args[i + 1]}\" \"{args[i]}\"") { UseShellExecute = false };
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Console.Error.WriteLine($"Could not extract {args[i]}");
                        failed++;
                    }
                }
            }
            return failed == 0 ? 0 : 1;
        }
    }
}
