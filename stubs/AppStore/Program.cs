// Starts the app store stand-in: mono AppStore.exe <catalogue folder> [port]
using System;
using System.IO;
using System.Threading;

namespace AppStore
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AppStore.exe <catalogue folder> [port]");
                return 2;
            }

            var server = new AppStoreServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
            foreach (var host in Directory.GetDirectories(args[0]))
            {
                Console.WriteLine($"Certificate of {Path.GetFileName(host)}: {server.CertificateFor(Path.GetFileName(host)).Subject}");
            }
            Console.WriteLine($"App store stand-in: http_proxy=http://127.0.0.1:{server.Start()}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
