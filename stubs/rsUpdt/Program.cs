// Stand-in for the client's updater rsUpdt.exe, another program that can't be had here. Started
// as rsUpdt.exe <registry key> force, it prints its arguments and the values that
// registerUpdater left under that key, then deletes "updt", since the pending update is taken.
using System;
using Microsoft.Win32;

namespace rsUpdt
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var registryKey = args[0];
            Console.WriteLine("rsUpdt " + string.Join(" ", args));
            foreach (var name in new[] { "USRVU", "EPTH", "IARGS", "updt" })
            {
                Console.WriteLine(name + " = " + Registry.GetValue(registryKey, name, null));
            }

            var at = registryKey.IndexOf('\\');
            var root = registryKey.Substring(0, at) == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine : Registry.CurrentUser;
            using (var key = root.OpenSubKey(registryKey.Substring(at + 1), true))
            {
                key?.DeleteValue("updt", false);
            }
            Console.WriteLine("updt deleted: the pending update is taken");
        }
    }
}
