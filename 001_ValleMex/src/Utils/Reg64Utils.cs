using System;
using Microsoft.Win32;

namespace ValleMex.Utils
{
    /// <summary>
    /// Opens registry keys in the native view (64-bit on a 64-bit OS) and wraps them in
    /// RegistryKeyEx with their full names. OpenRegKey gives null for a missing key.
    /// </summary>
    public static class Reg64Utils
    {
        public static bool Is64BitOS
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static RegistryKeyEx OpenRegKey(RegistryHive hive, string subKey, bool writable)
        {
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, Is64BitOS ? RegistryView.Registry64 : RegistryView.Default);
            subKey = (subKey ?? "").Trim('\\');
            if (subKey.Length == 0)
                return new RegistryKeyEx(baseKey, baseKey.Name);
            RegistryKey key = baseKey.OpenSubKey(subKey, writable);
            return key == null ? null : new RegistryKeyEx(key, baseKey.Name + "\\" + subKey);
        }

        /// <summary>
        /// fullName starts with the hive name, e.g. "HKEY_CURRENT_USER\Software\X"; subKey is
        /// joined to it.
        /// </summary>
        public static RegistryKeyEx OpenRegKey(string fullName, string subKey, bool writable)
        {
            string path = (fullName ?? "").Trim('\\');
            if (!string.IsNullOrEmpty(subKey))
                path += "\\" + subKey.Trim('\\');
            int idx = path.IndexOf('\\');
            string hiveName = idx < 0 ? path : path.Substring(0, idx);
            string rest = idx < 0 ? "" : path.Substring(idx + 1);
            RegistryHive hive;
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_CONFIG": hive = RegistryHive.CurrentConfig; break;
                default: return null;
            }
            return OpenRegKey(hive, rest, writable);
        }
    }
}
