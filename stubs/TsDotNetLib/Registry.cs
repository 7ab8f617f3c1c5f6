// Stand-in for the OEM's TsDotNetLib (not part of this project): DWORD and string values under HKEY_LOCAL_MACHINE.
using Microsoft.Win32;

namespace TsDotNetLib
{
    public static class Registry
    {
        /// <summary>The string value, or null when the key or value is missing.</summary>
        public static string GetStringLM(string path, string name)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
            {
                return key?.GetValue(name) as string;
            }
        }

        /// <summary>The DWORD value, or def when the key or value is missing or of another kind.</summary>
        public static int CheckLM(string path, string name, uint def = 0)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
            {
                object value = key?.GetValue(name);
                return value is int ? (int)value : unchecked((int)def);
            }
        }

        public static void SetValueLM(string path, string name, uint value)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, unchecked((int)value), RegistryValueKind.DWord);
            }
        }
    }
}
