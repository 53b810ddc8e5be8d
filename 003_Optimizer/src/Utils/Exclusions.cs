/*
 * Holds static lists of names and folders that scanners leave alone. The two arrays are returned
 * directly, and the two lists are built lazily on first read, so every caller shares, and can
 * change, the same instances.
 */
using System;
using System.Collections.Generic;

namespace Optimizer.Utils
{
    public class Exclusions
    {
        static string[] defaultShellExe = new string[] { "exefile", "comfile", "batfile", "piffile", "htafile", "htfile" };
        static string[] systemExcludedItems =
        {
                "rundll32.exe" ,
                "svchost",
                "run32.dll",
                "rundll32",
                "PrintBrmUI.exe",
                "fxscover.exe",
                "sdclt.exe",
                "wpnpinst.exe",
                "shell32.dll",
                "MsiExec",
                "mscoree.dll",
                "ole32.dll",
                "ole2.dll",
                "regedit.exe",
                "explorer",
                "iexplore.exe"
        };
        public static string[] SystemExcludedItems
        {
            get
            {
                return systemExcludedItems;
            }
        }

        public static string[] DefaultExe_Shell_Open_Command
        {
            get
            {
                return defaultShellExe;
            }
        }

        static List<string> def_exclusions;
        static List<string> folder_exclusions;

        public static List<string> RegistryExclusions
        {
            get
            {
                // Rebuilt whenever the list is null or empty, so clearing it brings back the
                // default "brmfile" entry on the next read.
                if (def_exclusions == null || def_exclusions.Count < 1)
                {
                    def_exclusions = new List<string>();
                    def_exclusions.Add("brmfile");
                }
                return def_exclusions;
            }
        }

        public static List<string> FolderExclusions
        {
            get
            {
                // Follows the same lazy rule as RegistryExclusions. The entry is stored lowercased
                // and keeps its trailing backslash.
                if (folder_exclusions == null || folder_exclusions.Count < 1)
                {
                    folder_exclusions = new List<string>();
                    folder_exclusions.Add(@"C:\Windows\system32\".ToLower());
                }
                return folder_exclusions;
            }
        }

        /// <summary>
        /// A case-insensitive substring test: the value is lowercased and then checked against each
        /// entry, so an entry must itself be lowercase to ever match. A null or empty value returns
        /// false.
        /// </summary>
        public static bool IsExclusion_Registry(String value)
        {
            if (String.IsNullOrEmpty(value))
                return false;
            else
            {
                String val = value.ToLower();
                foreach (var exc in RegistryExclusions)
                {
                    if (val == exc || val.Contains(exc))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same test for folders. "C:\Windows\System32\drivers" lowercases to a string
        /// containing "c:\windows\system32\", so it is excluded. "C:\Windows\System32" has no
        /// trailing backslash, so it is not.
        /// </summary>
        public static bool IsExclusion_Folder(String value)
        {
            if (String.IsNullOrEmpty(value))
                return false;
            else
            {
                String val = value.ToLower();
                foreach (var exc in FolderExclusions)
                {
                    if (val == exc || val.Contains(exc))
                        return true;
                }
            }
            return false;
        }
    }
}
