// Stand-in for the host's part of Windows Installer (msiexec), which is not on these machines:
//   mono msiexec.exe <CustomAction> KEY=VALUE ...
// makes a Session whose properties and CustomActionData hold the pairs, calls that [CustomAction]
// of MsiAppInstaller's CustomActions, prints the log and the ActionResult; exits 0 on Success.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using MsiAppInstaller;

namespace MsiExec
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var action = args.Length > 0
                ? typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static)
                : null;
            if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine("usage: msiexec.exe <CustomAction> KEY=VALUE ...");
                return 2;
            }

            var properties = args.Skip(1)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
            var session = new Session(properties, Console.Out);

            var result = (ActionResult)action.Invoke(null, new object[] { session });
            Console.WriteLine($"{args[0]} returned {result}");
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
