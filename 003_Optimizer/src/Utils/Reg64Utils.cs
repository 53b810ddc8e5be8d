/*
 * Every OpenRegKey overload ends in Open. The RegistryKey overload reopens the key by its Name,
 * the string overloads split a hive name off the path, and the RegistryHive overload goes straight
 * to Open. Open opens the hive in the view Is64BitOS selects and wraps either the hive itself or
 * the subkey under it. The result is named with the hive's long name, so HKCU paths come back as
 * HKEY_CURRENT_USER. An exception while opening is logged and gives null.
 */
using Microsoft.Win32;
using System;

namespace Optimizer.Utils
{
    /// <summary>
    /// Opens registry keys by hive and path in the native (64-bit on a 64-bit OS) view and wraps
    /// them in RegistryKeyEx with their full names. Every OpenRegKey gives null for a missing key
    /// or one that cannot be opened as asked.
    /// </summary>
    public static class Reg64Utils
    {
        public static bool Is64BitOS
        {
            // This is true on 64-bit Windows even in a 32-bit process, so Open still asks for the
            // 64-bit view there.
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static RegistryKeyEx OpenRegKey(RegistryKey baseKey)
        {
            // With an empty subKey, this reopens the key itself and asks for write access.
            return OpenRegKey(baseKey, "", true);
        }

        public static RegistryKeyEx OpenRegKey(RegistryKey baseKey, string subKey, bool writable = false)
        {
            if (baseKey == null)
                return null;
            // The key object is not reused: its Name is parsed and reopened, so the view that Open
            // picks applies.
            return OpenRegKey(baseKey.Name, subKey, writable);
        }

        public static RegistryKeyEx OpenRegKey(RegistryHive hive, string subKey, bool writable = false)
        {
            return Open(hive, HiveName(hive), subKey, writable);
        }

        public static RegistryKeyEx OpenRegKey(string fullName, bool writable)
        {
            return OpenRegKey(fullName, "", writable);
        }

        /// <summary>
        /// fullName starts with the hive, long or short form ("HKEY_CURRENT_USER\Software" or
        /// "HKCU\Software"); subKey, when given, is joined to it.
        /// </summary>
        public static RegistryKeyEx OpenRegKey(string fullName, string subKey, bool writable)
        {
            if (string.IsNullOrEmpty(fullName))
                return null;
            // Example: fullName HKCU\Software\ with subKey \Foo gives the path HKCU\Software\Foo,
            // the hive name HKCU and the rest Software\Foo.
            string path = fullName.Trim('\\');
            if (!string.IsNullOrEmpty(subKey))
                path += "\\" + subKey.Trim('\\');
            int idx = path.IndexOf('\\');
            string hiveName = idx < 0 ? path : path.Substring(0, idx);
            string rest = idx < 0 ? "" : path.Substring(idx + 1);
            RegistryHive hive;
            // Hive names match in any case. Any other name, such as HKEY_PERFORMANCE_DATA, gives
            // null.
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT": case "HKCR": hive = RegistryHive.ClassesRoot; break;
                case "HKEY_CURRENT_USER": case "HKCU": hive = RegistryHive.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": case "HKLM": hive = RegistryHive.LocalMachine; break;
                case "HKEY_USERS": case "HKU": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_CONFIG": case "HKCC": hive = RegistryHive.CurrentConfig; break;
                default: return null;
            }
            return Open(hive, HiveName(hive), rest, writable);
        }

        public static bool IsEmptyRegistryKey(RegistryKeyEx key)
        {
            // A null key counts as not empty.
            if (key == null)
                return false;
            return key.SubKeyCount == 0 && key.ValueCount == 0;
        }

        private static string HiveName(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot: return "HKEY_CLASSES_ROOT";
                case RegistryHive.CurrentUser: return "HKEY_CURRENT_USER";
                case RegistryHive.LocalMachine: return "HKEY_LOCAL_MACHINE";
                case RegistryHive.Users: return "HKEY_USERS";
                case RegistryHive.CurrentConfig: return "HKEY_CURRENT_CONFIG";
                // This is reached only through the RegistryHive overload and gives the enum name,
                // e.g. PerformanceData.
                default: return hive.ToString();
            }
        }

        private static RegistryKeyEx Open(RegistryHive hive, string hiveName, string subKey, bool writable)
        {
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, Is64BitOS ? RegistryView.Registry64 : RegistryView.Default);
                subKey = subKey == null ? "" : subKey.Trim('\\');
                if (subKey.Length == 0)
                    return new RegistryKeyEx(baseKey, hiveName);
                RegistryKey key = baseKey.OpenSubKey(subKey, writable);
                if (key == null)
                    return null;
                return new RegistryKeyEx(key, hiveName + "\\" + subKey);
            }
            catch (Exception e)
            {
                Logger.Log("Reg64Utils: cannot open " + hiveName + "\\" + subKey + ": " + e.Message);
                return null;
            }
        }
    }
}
