/*
 * Holds fixed lists of names that scans should skip (shell file classes, system items, registry
 * substrings and folder paths) and answers membership by lowercasing the input and testing whether
 * any list entry occurs inside it. The registry and folder lists are built lazily on first read
 * and handed out by reference, so entries added by callers last for the process. RegExclusions
 * keeps its own list with the same default, separate from Exclusions.RegistryExclusions.
 */
using System.Collections.Generic;

namespace ValleMex.Utils
{
    public class Exclusions
    {
        #region Exclusions

        private static string[] defaultShellExe = new[] { "exefile", "comfile", "batfile", "piffile", "htafile", "htfile" };
        private static string[] systemExcludedItems = new[]
                                                        {
                                                            "rundll32.exe", "svchost", "run32.dll", "rundll32", 
                                                            "PrintBrmUI.exe", "fxscover.exe", "sdclt.exe", "wpnpinst.exe", "shell32.dll", 
                                                            "MsiExec", "mscoree.dll", "ole32.dll", "ole2.dll", "regedit.exe", "explorer",
                                                            "iexplore.exe"
                                                        };


        public static string[] SystemExcludedItems => systemExcludedItems;

        public static string[] DefaultExe_Shell_Open_Command => defaultShellExe;

        private static List<string> def_exclusions;

        public static List<string> RegistryExclusions
        {
            get
            {
                // The list is rebuilt only when it is null or empty. A caller that clears it gets
                // a fresh list with just the default entry on the next read.
                if (def_exclusions == null || def_exclusions.Count < 1)
                {
                    def_exclusions = new List<string>();
                    def_exclusions.Add("brmfile");
                }
                return def_exclusions;
            }
        }

        static List<string> folder_exclusions;

        public static List<string> FolderExclusions
        {
            get
            {
                if (folder_exclusions == null || folder_exclusions.Count < 1)
                {
                    folder_exclusions = new List<string>();
                    // Lowercased so it can match the lowercased input, e.g.
                    // "C:\Windows\System32\drivers\x.sys" contains "c:\windows\system32\". A path
                    // without the trailing backslash, such as "C:\Windows\System32", does not
                    // match.
                    folder_exclusions.Add(@"C:\Windows\system32\".ToLower());
                }
                return folder_exclusions;
            }
        }

        public static bool IsExclusion_Registry(string value)
        {
            // Null or empty input is never excluded.
            if (string.IsNullOrEmpty(value)) return false;
            var checkThis = value.ToLower();
            foreach (var exclusion in RegistryExclusions)
            {
                // Contains already covers equality. Entries must be lowercase to match at all,
                // e.g. "BrmFile.Ext" becomes "brmfile.ext" and matches "brmfile".
                if (checkThis == exclusion || checkThis.Contains(exclusion)) return true;
            }
            return false;
        }

        public static bool IsExclusion_Folder(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            var checkThis = value.ToLower();
            foreach (var exclusion in FolderExclusions)
            {
                if (checkThis == exclusion || checkThis.Contains(exclusion)) return true;
            }
            return false;
        }
    }

    #endregion

    #region RegistryCustomExclusions

    /// <summary>
    /// Independent of Exclusions: adding to one list does not change the other.
    /// </summary>
    public static class RegExclusions
    {
        private static List<string> def_exclusions;

        public static List<string> Exclusions
        {
            get
            {
                if (def_exclusions == null || def_exclusions.Count < 1)
                {
                    def_exclusions = new List<string>();
                    def_exclusions.Add("brmfile");
                }
                return def_exclusions;
            }
        }

        public static bool IsExclusion(string value)
        {
            // A null value throws here, since this method has no empty check like
            // IsExclusion_Registry.
            var checkThis = value.ToLower();
            foreach (var exclusion in Exclusions)
            {
                if (checkThis == exclusion || checkThis.Contains(exclusion)) return true;
            }
            return false;
        }
    }

    #endregion
}
