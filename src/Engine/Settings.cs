using System;
using Microsoft.Win32;

namespace Reason.rsEngine
{
    /// <summary>
    /// The engine's settings, kept in the registry so that they outlive the process.
    /// </summary>
    internal static class Settings
    {
        private const string RegistryKey = @"HKEY_CURRENT_USER\Software\rsEngine";

        internal static long getSettingInt64(string name)
        {
            var value = Registry.GetValue(RegistryKey, name, null);
            return value == null ? 0 : Convert.ToInt64(value);
        }

        internal static void setSetting(string name, long value)
        {
            Registry.SetValue(RegistryKey, name, value, RegistryValueKind.QWord);
        }
    }
}
