/*
 * Turns command lines, registry strings and icon locations into plain file paths, and decides
 * whether the file or folder they name exists. Input passes through ExpandEnvironmentVariables and
 * ExtractFileNameWithoutArguments, which strip quotes, invalid characters and trailing arguments,
 * trying extension-based trimming before space-based trimming. FileExists and ParseFileNameExclude
 * resolve relative names through FileSearcher, and the existence checks accept entries matched by
 * Exclusions or marked Skip by DriveUtils. A class-wide CancelRequested flag, set by Stop and
 * cleared by Reset, makes most methods return early. While it is set, the existence checks answer
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Optimizer.Utils
{
    public class FileUtils
    {
        /// <summary>
        /// Separate from FileSearcher.CancelRequested, so Stop here does not end a search already
        /// running in FileSearcher.
        /// </summary>
        public static bool CancelRequested { get; private set; }

        /// <summary>
        /// Shell API that takes an icon location such as "file.dll,3", removes the index part from
        /// the buffer in place, and returns the index.
        /// </summary>
        [DllImport("Shlwapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int PathParseIconLocation([In, Out] System.Text.StringBuilder path);

        private static List<char> invalidPathChars = null;
        /// <summary>
        /// Built once from the platform's invalid path characters plus a comma, so
        /// RemoveInvalidCharacters also cuts a path at its first comma. If building fails, an empty
        /// list is returned without being stored, and the next access tries again.
        /// </summary>
        private static List<char> InvalidPathChars
        {
            get
            {
                if (invalidPathChars != null) return invalidPathChars;
                try
                {
                    invalidPathChars = new List<char>();
                    invalidPathChars.AddRange(Path.GetInvalidPathChars());
                    invalidPathChars.Add(',');
                    return invalidPathChars;
                }
                catch
                {
                    return new List<char>(); 
                }
            }
        }

        public static string GetCorrectPath(string fPath)
        {
            if (CancelRequested)
            {
                return null;
            }
            // Returns null for anything unusable. A value starting with '{' skips the
            // illegal-character check and is returned as it stands.
            if (string.IsNullOrEmpty(fPath)) return null;
            string check = null;
            string expanded = ExpandEnvironmentVariables(fPath);
            if (string.IsNullOrEmpty(expanded)) return null;
            ExtractFileNameWithoutArguments(expanded, out check);
            if (check == null || check.Length < 1) return null;
            if (check[0] == '{') return check;
            if (HasAnyIllegalCharacters(check))
            {
                return null;
            }
            return check;
        }

        private static List<string> GetCorrectPaths(string fPath)
        {
            List<string> result = new List<string>();
            if (CancelRequested)
            {
                return result;
            }

            if (string.IsNullOrEmpty(fPath)) return result;
            // Quoted input gives the unquoted program before the first quote, if any, and one entry
            // per quoted segment; unquoted input gives a single extracted path.
            string[] paths = ExtractPaths(fPath);
            if (paths == null || paths.Length < 1) return result;
            
            for (int i = 0; i < paths.Length; i++)
            {
                if (CancelRequested)
                {
                    break;
                }
                // Entries that clean to null or empty are dropped, so the result can be shorter
                // than paths.
                string cpath = GetCorrectPath(paths[i]);
                if (!string.IsNullOrEmpty(cpath))
                {
                    result.Add(cpath);
                }
            }
            return result;
        }

        /// <summary>
        /// Extracts paths.
        /// </summary>
        public static string[] ExtractPaths(string complexPath)
        {
            if (string.IsNullOrEmpty(complexPath)) return null;
            List<string> paths = new List<string>();
            try
            {
                if (complexPath.Contains("\""))
                {
                    // An unquoted program before the first quote comes first, so it is the path
                    // judged; for "C:\\a.exe \"x\"" that is C:\\a.exe.
                    string head = complexPath.Substring(0, complexPath.IndexOf('"')).Trim();
                    if (head.Length > 0) paths.Add(ExtractPath(head));
                    // Lazy match from one quote to the next: "\"a b\" x \"c\"" gives "\"a b\"" and
                    // "\"c\"", each still quoted, because GetCorrectPath strips the quotes later.
                    // A trailing unmatched quote adds nothing.
                    MatchCollection matches = new Regex("\".*?\"").Matches(complexPath);

                    foreach (Match match in matches)
                    {
                        paths.Add(match.Value.Trim());
                    }
                }
                else
                {
                    paths.Add(ExtractPath(complexPath));
                }
            }
            catch (Exception ex) {Notifier.DebugError(ex); }
            // An exception returns whatever was added before it.
            return paths.ToArray();
        }

        /// <summary>
        /// Expands variables and then cuts quotes and arguments. It can return null, for example
        /// for empty input or while cancelled.
        /// </summary>
        public static string ExtractPath(string complexPath)
        {
            string check = null;
            ExtractFileNameWithoutArguments(ExpandEnvironmentVariables(complexPath), out check);
            return check;
        }

        public static bool DirectoryExists(string complexPath)
        {
            if (CancelRequested)
            {
                return true;
            }
            // Empty input and the cancelled state both count as existing, so neither is reported
            // as a missing folder.
            if (string.IsNullOrEmpty(complexPath)) return true;
            try
            {
                // Uri requires an absolute form, so environment variables are expanded first;
                // relative input throws and ends in false after logging.
                Uri uri = new Uri(System.Environment.ExpandEnvironmentVariables(complexPath));
                string check = uri.LocalPath;
                string directory = Path.GetFullPath(System.Environment.ExpandEnvironmentVariables(check.Replace("\"", "").Trim()));
                if (HasAnyIllegalCharacters(directory))
                {
                    return false;
                }
                // DriveUtils can mark the drive Invalid, which counts as missing, or Skip, which
                // is accepted without looking at the folder.
                DriveUtils.ValidDriveType valid = DriveUtils.GetValidDriveType(directory);
                if (valid == DriveUtils.ValidDriveType.Invalid) return false;
                if (valid == DriveUtils.ValidDriveType.Skip) return true;

                if (Directory.Exists(directory)) return true;

                // A missing folder that Exclusions lists is still treated as present.
                if (Exclusions.IsExclusion_Folder(directory)) return true;
            }
            catch (NotSupportedException nex) { Logger.Report_Error(nex,"FileUtils\nDirectoryExists", complexPath); }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nDirectoryExists", complexPath); }
            return false;
        }

        public static bool IconExists(string complexPath)
        {
            // An empty location means there is no icon to check, so it counts as present. A
            // leading '@' is removed, and the "%1" placeholder is accepted as it is.
            if (string.IsNullOrEmpty(complexPath)) return true;
            try
            {
                string check = complexPath.Replace("\"", "").Trim();
                if (check.StartsWith("@")) check = check.Substring(1);
                if (check == "%1") return true;

                // With a comma, only the part before it is checked: "C:\a.dll,3" checks C:\a.dll,
                // while ",3" alone counts as present.
                int commaIndex = check.IndexOf(',');
                if (commaIndex >= 0)
                {
                    string iconFilePath = check.Substring(0, commaIndex).Trim();
                    if (string.IsNullOrEmpty(iconFilePath)) return true;
                    return FileUtils.FileExists(iconFilePath);
                }
                else
                {
                    // Without a comma, the string goes to PathParseIconLocation. A negative
                    // result, or a file part that is empty or does not exist, gives false.
                    var iconLocation = new System.Text.StringBuilder(check);
                    int result = PathParseIconLocation(iconLocation);
                    if (result >= 0)
                    {
                        check = iconLocation.ToString();
                        if (!string.IsNullOrEmpty(check))
                        {
                            if (FileUtils.FileExists(check))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nIconExists"); }
            return false;
        }

        public static bool FileExists(string complexPath)
        {
            if (CancelRequested)
            {
                return true;
            }
            if (string.IsNullOrEmpty(complexPath)) return false;
            // The order is a direct File.Exists, then a case-insensitive substring match against
            // the system exclusions, then the cleaned paths from GetCorrectPaths. Each branch
            // returns, so only the first non-empty cleaned path decides, unless checking it
            // throws. For "\"C:\a.exe\" \"C:\b.txt\"", only C:\a.exe is tested.
            if (File.Exists(complexPath)) return true;

            foreach (string exclusion in Exclusions.SystemExcludedItems)
            {
                if (complexPath.ToLower().Contains(exclusion.ToLower()))
                {
                    return true;
                }
            }
            try
            {
                foreach (string cpath in GetCorrectPaths(complexPath))
                {
                    if (CancelRequested)
                    {
                        return true;
                    }
                    if (!string.IsNullOrEmpty(cpath))
                    {
                        try
                        {
                            string check = cpath.Trim();
                            // A relative value wrapped in braces is accepted without a search. Any
                            // other relative name counts as existing exactly when FileSearcher
                            // finds it.
                            if (!IsAbsolutePath(check))
                            {
                                if (check[0] == '{' && check[check.Length - 1] == '}')
                                {
                                    return true;
                                }
                                return !string.IsNullOrEmpty(FileSearcher.SearchPath(check,true));
                            }
                            
                            // Same drive rule as DirectoryExists: Invalid means missing, and Skip
                            // means present without a file check.
                            DriveUtils.ValidDriveType valid = DriveUtils.GetValidDriveType(check);
                            if (valid == DriveUtils.ValidDriveType.Invalid)
                            {
                                return false;
                            }
                            if (valid == DriveUtils.ValidDriveType.Skip)
                            {
                                return true;
                            }
                            return isFileExists(ref check);
                        }
                        catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nFileExists"); }
                    }
                }
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nFileExistsOut"); }
            return false;
        }

        /// <summary>
        /// Tries the path as given, then its full form, then with ".exe" appended, then a 64-bit
        /// folder alternative. The full-path and ".exe" matches write the matched form back to
        /// path, which is why it is passed by ref.
        /// </summary>
        private static bool isFileExists(ref string path)
        {
            if (CancelRequested)
            {
                return true;
            }
            if (string.IsNullOrEmpty(path)) return true;
            if (path.Trim() == "%1") return true;
            if (File.Exists(path))
            {
                return true;
            }
            if (!IsAbsolutePath(path))
            {
                // A relative name is replaced by the search result. That result can be null, and
                // File.Exists then gives false.
                path = FileSearcher.SearchPath(path,true);
                return File.Exists(path);
            }
            string candidate = "";
            try { candidate = Path.GetFullPath(path); }
            catch { }
            if (File.Exists(candidate))
            {
                path = candidate;
                return true;
            }
            // A path that contains ".exe" anywhere is not retried with the suffix. "C:\app" is
            // tried again as "C:\app.exe".
            if (path.ToLower().Contains(".exe"))
            {
                return false;
            }
            candidate = path + ".exe";
            if (File.Exists(candidate))
            {
                path = candidate;
                return true;
            }

            try
            {
                candidate = Path.GetFullPath(path + ".exe");
                if (File.Exists(candidate))
                {
                    path = candidate;
                    return true;
                }
            }
            catch { }

            try
            {
                // Only one alternative is tried, and system32 takes precedence. Replacing system32
                // with sysnative reaches the 64-bit system folder from a 32-bit process. The
                // lowered alternative is not written back to path.
                if (path.ToLower().Contains("system32") && Reg64Utils.Is64BitOS)
                {
                    candidate = path.ToLower().Replace("system32", "sysnative");
                    if (File.Exists(candidate))
                    {
                        return true;
                    }
                }
                else if (path.ToLower().Contains("\\program files (x86)\\") && Reg64Utils.Is64BitOS)
                {
                    candidate = path.ToLower().Replace("\\program files (x86)\\", "\\program files\\");
                    if (File.Exists(candidate))
                    {
                        return true;
                    }
                }
            }
            catch
            {

            }

            return false;
        }

        public static string PathCombine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1)) return null;
            try
            {
                // Both parts are cleaned first: each is cut at its first invalid character or
                // comma, and its quotes are removed. The result is null for an empty path1 or when
                // an exception is caught.
                string combined = RemoveInvalidCharactersAndQuotes(path1);
                if (!string.IsNullOrEmpty(path2))
                {
                    // If path1 already ends with path2 as its last segment, path1 is returned
                    // unchanged rather than appended twice.
                    if (combined.ToLower().EndsWith("\\" + path2.ToLower())) return combined;
                    combined = Path.Combine(combined, RemoveInvalidCharactersAndQuotes(path2));
                }
                return combined;
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nPathCombine", string.Format("p1 = {0} ; p2 = {1}", path1, string.IsNullOrEmpty(path2) ? "" : path2)); }
            return null;
        }

        private static string RemoveInvalidCharactersAndQuotes(string path)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(path)) return path;
            string res = RemoveInvalidCharacters(path);
            if (string.IsNullOrEmpty(res))
            {
                return res;
            }
            return res.Replace("\"", "");
        }

        private static string RemoveInvalidCharacters(string path)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(path)) return path;
            // For each invalid character in turn, the path is cut just before that character's
            // first occurrence, and a character at index 0 empties the result. "C:\a.dll,3"
            // becomes "C:\a.dll", while ",3" becomes "".
            foreach (char c in InvalidPathChars)
            {
                if (string.IsNullOrEmpty(path)) return path;
                if (path.IndexOf(c) != -1)
                {
                    int idx = path.IndexOf(c);
                    if (idx > 0)
                    {
                        path = path.Substring(0, idx);
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Trims trailing space-separated words from a path that has no usable extension. It cuts
        /// at the last space, then looks at the last separator before the cut. A space just before
        /// that separator drops it and the loop repeats. Otherwise the text up to the first space
        /// after that separator is kept. "C:\Tools\run now" gives "C:\Tools\run".
        /// </summary>
        public static bool _extractFileNameWithoutExtension(string srcpath, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(srcpath)) return false;
            if (CancelRequested)
            {
                return true;
            }
            path = srcpath.Trim();
            int lidx;
            int fidx;
            int spaceIndex;
            try
            {
                while (true)
                {
                    if (string.IsNullOrEmpty(path)) return false;
                    lidx = path.LastIndexOf(' ');
                    // No space after index 0 leaves the trimmed path as it is.
                    if (lidx < 1) return true;
                    string t1 = path.Substring(0, lidx);
                    fidx = t1.LastIndexOfAny(new char[] { '\\', '/' });
                    path = t1;
                    if (fidx < 0) return true;
                    if (fidx > 1)
                    {
                        if (t1[fidx - 1] == ' ')
                        {
                            path = t1.Substring(0, fidx - 1);
                            continue;
                        }
                        spaceIndex = path.IndexOf(' ', fidx + 1);
                        if (spaceIndex > 0)
                        {
                            path = path.Substring(0, spaceIndex);
                        }
                        return true;
                    }
                    path = t1.Substring(1);

                    spaceIndex = path.IndexOf(' ', path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                    if (spaceIndex > 0)
                    {
                        path = path.Substring(0, spaceIndex);
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the dots from the right to find the extension that ends the file name. The text
        /// after the dot is cut at its first space to drop arguments. A candidate is skipped when
        /// that text contains a separator, or when its file part has a space after a dot. "C:\My
        /// App\tool.exe -x" gives "C:\My App\tool.exe". "C:\a.b\file" gives false, and the caller
        /// then retries with its own unchanged copy.
        /// </summary>
        private static bool _extractFileNameWithExtension(string srcpath, out string path)
        {
            path = srcpath;

            if (CancelRequested)
            {
                return true;
            }
            int lidx;
            string beforeDot, extension;
            string check;
            while (true)
            {
                if (string.IsNullOrEmpty(path)) return false;
                lidx = path.LastIndexOf('.');
                // A dot at index 0, or no dot at all, means there is no extension to keep.
                if (lidx < 1) return false;
                beforeDot = path.Substring(0, lidx);
                extension = path.Substring(lidx + 1);
                path = beforeDot;

                check = beforeDot;
                int idxD = check.LastIndexOfAny(new char[] { '\\', '/' });
                if (idxD > 0)
                {
                    check = check.Substring(idxD + 1);
                    if (idxD > 1)
                    {
                        if (beforeDot[idxD - 1] == ' ')
                        {
                            path = beforeDot.Substring(0, idxD - 1);
                            continue;
                        }
                    }
                }

                int idx = check.IndexOf('.');
                if (idx >= 0)
                {
                    if (check.IndexOf(' ', idx + 1) >= 0)
                    {
                        continue;
                    }
                }

                int rdx = extension.IndexOf(' ');
                if (rdx > 0)
                {
                    extension = extension.Substring(0, rdx);
                }

                if (extension.IndexOfAny(new char[] { '\\', '/' }) >= 0)
                {
                    continue;
                }
                break;
            }
            path = path + '.' + extension;
            return true;
        }

        /// <summary>
        /// Acts only on text that contains a colon. A space before the first colon ends the path
        /// there: "run.exe C:\x" gives "run.exe". If a second colon follows, the word that holds it
        /// is dropped, back to the space before it, together with everything after: "C:\a.exe D:\b"
        /// gives "C:\a.exe".
        /// </summary>
        public static string RemoveFilePathArguments(string path)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(path)) return null;
            string p2 = path.Trim();
            try
            {
                int idx = p2.IndexOf(':');
                if (idx >= 0)
                {
                    int firstSpace = p2.IndexOf(' ');
                    if (firstSpace >= 0)
                    {
                        if (firstSpace < idx)
                        {
                            p2 = p2.Substring(0, firstSpace);
                            return p2;
                        }
                    }
                    int last = p2.IndexOf(':', idx + 1);
                    int bias;
                    if (last >= 0)
                    {
                        bias = 0;
                        for (int i = last; i > 0; i--)
                        {
                            if (p2[i] == ' ') break;
                            bias++;
                        }
                        p2 = p2.Substring(0, last - bias);
                    }
                }
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nRemoveFilePathArguments"); }
            return p2;
        }

        /// <summary>
        /// args is whatever remains after removing the extracted path and all quotes: "\"C:\a.exe\"
        /// /s" gives the path C:\a.exe and the args "/s". When the extraction yields null, Replace
        /// throws, and args stays empty.
        /// </summary>
        public static void ExtractFileNameAndArguments(string srcpath, out string path, out string args)
        {
            path = null;
            args = "";

            try
            {
                try
                {
                    ExtractFileNameWithoutArguments(srcpath, out path);
                }
                catch { }
            }
            finally
            {
                try
                {
                    args = srcpath.Replace(path, "").Replace("\"", "").Trim();
                }
                catch { }
            }
        }

        /// <summary>
        /// Takes the first quoted segment only when a colon appears before its closing quote:
        /// "\"C:\a b\x.exe\" -q" yields C:\a b\x.exe, while "\"x.exe\"" yields nothing and leaves
        /// path unchanged. idxq2 is counted from just after the opening quote, so it is also the
        /// length of the content.
        /// </summary>
        private static bool IsFilePathInQuotes(string srcpath,ref string path)
        {
            int idxq1 = srcpath.IndexOf("\"");
            bool found = false;
            if (idxq1 >= 0)
            {
                string afterQuote = srcpath.Substring(idxq1 + 1);
                int colonIndex = afterQuote.IndexOf(":");
                int idxq2 = srcpath.Substring(idxq1 + 1).IndexOf("\"");

                if (idxq2 >= 0)
                {
                    if (colonIndex >= 0)
                    {
                        if (colonIndex < idxq2)
                        {
                            path = srcpath.Substring(idxq1 + 1, idxq2);
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        private static void ExtractFileNameWithoutArguments(string srcpath, out string path)
        {
            path = null;
            if (CancelRequested)
            {
                return;
            }
            if (string.IsNullOrEmpty(srcpath)) return;

            try
            {
                if (!IsFilePathInQuotes(srcpath, ref path))
                {
                    path = srcpath.Replace("\"", "").Trim();
                }
                // Returns as soon as the text names an existing file, so a real path containing
                // spaces is never trimmed.
                if (File.Exists(path)) return;

                path = RemoveInvalidCharacters(path);
                if (string.IsNullOrEmpty(path)) return;
                path = RemoveFilePathArguments(path);

                int lidx;
                // For a relative value with a separator, only the file part after the last
                // separator is kept for the folder search. If that has no spaces, it is returned
                // as the result.
                if (!IsAbsolutePath(path))
                {
                    lidx = path.LastIndexOfAny(new char[] { '\\', '/' });
                    if (lidx >= 0)
                    {
                        path = path.Substring(lidx + 1).Trim();
                    }
                    if (path.IndexOf(' ') < 0) return;
                }
                else if (File.Exists(path)) 
                {
                    return;
                }

                // Extension-based trimming runs first on a copy, and space-based trimming runs
                // only if that fails. The relative "notepad.exe -a" has a space, reaches here, and
                // becomes "notepad.exe".
                string check = path;
                if (_extractFileNameWithExtension(check, out path)) return;

                if (_extractFileNameWithoutExtension(check, out path)) return;
            }
            catch
            {
                path = null;
            }
        }

        /// <summary>
        /// Only drive-letter forms count after quotes are removed. "C:\x" and "c:/x" are absolute,
        /// while "\\server\share" and "C:x" are not.
        /// </summary>
        public static bool IsAbsolutePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string check = path.Replace("\"", "").Trim();
            if (check.Length < 3) return false;
            if (char.IsLetter(check[0]) && check[1] == ':')
            {
                if (check[2] == '\\' || check[2] == '/') return true;
            }
            return false;
        }

        public static void Stop()
        {
            CancelRequested = true;
        }

        public static void Reset()
        {
            CancelRequested = false;
        }

        public static bool IsFileLocked(string filePath)
        {
            // Empty input and every failure count as locked, so only a successful exclusive open
            // returns false. A missing file also gives true, because FileNotFoundException is an
            // IOException.
            if (string.IsNullOrEmpty(filePath)) return true;
            try
            {
                // Try to open the file with no sharing allowed -- you are basically doing this to check if the file is
                // locked before you move on to actually opening the file for read/write when needed...
                using (FileStream stream = File.Open(filePath, FileMode.Open)) { }
            }
            catch (IOException)
            {
                // the file was locked!
                return true; // have to assume that if we get an exception that the file is locked...
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nIsFileLocked"); return true; }
            return false; // file wasn't locked
        }

        /// <summary>
        /// Splits at the last separator. The folder part is checked against the invalid path
        /// characters, and the name part against the stricter invalid file-name characters. ':'
        /// therefore passes in "C:\a" but fails in "C:\a:b". A path with no separator is checked as
        /// a folder part only.
        /// </summary>
        private static bool HasAnyIllegalCharacters(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string dir = path;
            string file = "";
            int idx = path.LastIndexOfAny(new char[] { '\\', '/' });
            if (idx >= 0)
            {
                dir = path.Substring(0, idx);
                if (idx >= 0)
                {
                    if (idx + 1 < path.Length)
                    {
                        file = path.Substring(idx + 1);
                    }
                }
            }
            if (dir.Length > 0)
            {
                if (dir.IndexOfAny(System.IO.Path.GetInvalidPathChars()) != -1)
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(file))
            {
                if (file.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a cleaned absolute path, or the FileSearcher result for a relative name. It
        /// returns null when cancelled, when the input is unusable or an exception is caught, or
        /// when a relative name contains a system exclusion.
        /// </summary>
        public static string ParseFileNameExclude(string containsFileName)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(containsFileName)) return null;
            try
            {
                string check = GetCorrectPath(containsFileName);
                if (string.IsNullOrEmpty(check)) return null;
                if (!IsAbsolutePath(check))
                {
                    foreach (string exclusion in Exclusions.SystemExcludedItems)
                    {
                        if (check.ToLower().Contains(exclusion.ToLower()))
                        {
                            return null;
                        }
                    }
                    check = FileSearcher.SearchPath(check,true);
                }
                return check;
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileUtils\nParseFileName"); }
            return null;
        }

        private static string ExpandEnvironmentVariables(string path)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(path)) return null;
            string check = System.Environment.ExpandEnvironmentVariables(path);
            if (string.IsNullOrEmpty(check)) return null;

            // Runs when %VsInstallDir% is still in the text after expansion. The value comes from
            // VS100COMNTOOLS, or else VsInstallDir, with its trailing separator removed and
            // "Tools" replaced by "IDE". If neither variable is set, the placeholder is left in
            // place.
            if (check.ToLower().Contains("%VsInstallDir%".ToLower()))
            {
                string ide = System.Environment.GetEnvironmentVariable("VS100COMNTOOLS");
                if (string.IsNullOrEmpty(ide))
                {
                    ide = System.Environment.GetEnvironmentVariable("VsInstallDir");
                }
                if (string.IsNullOrEmpty(ide)) return check;
                if (ide[ide.Length - 1] == '\\' || ide[ide.Length - 1] == '/')
                {
                    ide = ide.Remove(ide.Length - 1);// "C:\Program Files (x86)\Microsoft Visual Studio 10.0\Common7\IDE\
                }
                check = check.Replace("%VsInstallDir%", ide.Replace("Tools", "IDE"));
            }
            return check;
        }

        public static DateTime FileTime2DateTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            DateTime dtResult = DateTime.MinValue;

            try
            {
                // Joins the two 32-bit halves into one tick count for FromFileTimeUtc. The low
                // half is cast to uint so that a set top bit is not sign-extended: high 1 and low
                // -1 give 4294967296 + 4294967295 = 8589934591. A value out of range leaves
                // DateTime.MinValue.
                dtResult = DateTime.FromFileTimeUtc((((long)fileTime.dwHighDateTime) << 32) + (uint)fileTime.dwLowDateTime);
            }
            catch { }
            return dtResult;
        }
    }
}
