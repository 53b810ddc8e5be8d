/*
 * Resolves a bare file name, such as the program in a command line, to a full path by recursively
 * searching a fixed list of system folders, either one folder after another or with one
 * thread-pool worker per folder. Name and path pairs that were found are cached in FoundFiles,
 * which loads lazily from an XML file and can be saved back. Every search step checks the shared
 * CancelRequested flag and a 30-second budget measured from the static start time. In the parallel
 * search, the first worker with a match calls Stop so the others unwind, and the caller clears the
 * flag afterward with Reset.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.Threading;

namespace Optimizer.Utils
{
    public class FileSearcher
    {
        [Serializable]
        public class FileAndPath
        {
            public string Name { get; set; }
            public string Path { get; set; }

            public FileAndPath()
            {
                Name = "";
                Path = "";
            }

            public FileAndPath(string name, string path)
            {
                Name = name;
                Path = path;
            }

            public override string ToString()
            {
                // Name "a.exe" with Path "C:\Tools\a.exe" gives "a.exe in C:\Tools". Either field
                // empty gives "Empty".
                if (string.IsNullOrEmpty(Name)) return "Empty";
                if (string.IsNullOrEmpty(Path)) return "Empty";
                return string.Format("{0} in {1}", Name, System.IO.Path.GetDirectoryName(Path));
            }
        }
        /// <summary>
        /// Search roots, in the order the sequential search tries them. The Replace turns an x86
        /// Program Files path into the plain one. SearchFiles also skips these folders when it
        /// meets them as subfolders, so System32 and windir\System are not scanned again under
        /// windir.
        /// </summary>
        private static string[] defaultDirs = new string[] {
            Optimization.ProgramFilesx86(),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace("Program Files (x86)","Program Files"),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetEnvironmentVariable("windir") + "\\System",
            Environment.GetEnvironmentVariable("windir")
                                                            };

        /// <summary>
        /// Budget in milliseconds for one search, counted from start; 30000 is 30 seconds.
        /// </summary>
        private static int limit_ms = 30000;
        /// <summary>
        /// Must be set before SearchFiles runs. While it still holds its default value, the elapsed
        /// time exceeds the limit and SearchFiles returns null. SearchPath resets it for each
        /// folder; SearchPathMultithreaded sets it once for all workers.
        /// </summary>
        private static DateTime start; 
         
        private static List<FileAndPath> foundFiles;
        /// <summary>
        /// The first access loads ff.bin from the current directory. LoadFoundFiles always leaves a
        /// non-null list, so both searches can add to foundFiles afterward.
        /// </summary>
        public static List<FileAndPath> FoundFiles
        {
            get
            {
                if (foundFiles == null)
                {
                    LoadFoundFiles();
                    return foundFiles;
                }
                return foundFiles;
            }
        }
        private static string foundFiles_FileName = "ff.bin";
        /// <summary>
        /// Writes the cache as XML and replaces any existing file. It does nothing for an empty
        /// name or for a cache that is unloaded or empty. Failures go to DebugError instead of
        /// being thrown.
        /// </summary>
        public static void SaveFoundFiles(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            if (foundFiles == null) return;
            if (foundFiles.Count < 1) return;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<FileAndPath>));
                if (ser != null)
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))  
                    {
                        ser.Serialize(fs, foundFiles);
                    }
                }
            }
            catch (Exception ex) { Notifier.DebugError(ex); }
        }
        public static void SaveFoundFiles()
        {
            SaveFoundFiles(foundFiles_FileName);
        }

        public static void LoadFoundFiles()
        {
            LoadFoundFiles(foundFiles_FileName);
        }

        public static void LoadFoundFiles(string fileName)
        {
            // The list starts empty, so the cache is never null. If the file is missing, or if
            // Deserialize throws before it assigns, this empty list stays in place.
            foundFiles = new List<FileAndPath>();
            if (string.IsNullOrEmpty(fileName)) return;
            if (!File.Exists(fileName)) return;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<FileAndPath>));
                if (ser != null)
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)) 
                    {
                        foundFiles = ser.Deserialize(fs) as List<FileAndPath>;
                    }
                    // A file whose content is not a List<FileAndPath> makes the as-cast give null,
                    // and that is replaced with an empty list.
                    if (foundFiles == null)
                    {
                        foundFiles = new List<FileAndPath>();
                    }
                }
            }
            catch (Exception ex) { Notifier.DebugError(ex); }
        }

        /// <summary>
        /// Fallback source for a worker's handle slot, used when its argument gives no index in
        /// range. SearchPathMultithreaded resets it to -1 before it queues the workers.
        /// </summary>
        private static int current_handle_index = -1;
        /// <summary>
        /// Worker for one default folder. The argument is object[] { handle index, folder, name }.
        /// Whatever happens, the finally block must signal this worker's handle, or WaitAll in
        /// SearchPathMultithreaded never returns.
        /// </summary>
        private static void search(object data)
        {
            bool good = false;
            List<string> result = null;
            int index = current_handle_index++;
            try
            {
                if (data == null)
                {
                    return;
                }
                object[] objs = data as object[];
                if (objs == null) return;
                if (objs.Length < 1) return;

                int ndx;
                // TryParse leaves ndx at 0 when it fails. An index within range replaces the
                // fallback taken from the shared counter.
                int.TryParse(objs[0].ToString(), out ndx);
                if (ndx >= 0 && ndx < WaitHandles.Length)
                {
                    index = ndx;
                }

                string directory = objs[1].ToString();
                if (string.IsNullOrEmpty(directory)) return;

                string fileName = objs[2].ToString();
                if (string.IsNullOrEmpty(fileName)) return;

                // Stops at the first match below this folder. The recursion quits early once
                // another worker has set CancelRequested.
                result = SearchFiles(directory, fileName, true);
                if (result != null)
                {
                    if (result.Count > 0)
                    {
                        good = true;
                    }
                }
            }
            catch (Exception ex) { Logger.Report_Error(ex,"FileSearcher\nThreadPoolCallback"); }
            finally
            {
                // The count starts at the number of folders. An unmatched worker enters the block
                // only when its decrement reaches 0. A matching worker adds its unit back, so with
                // five folders and one match the others bottom out at 1 and none of them enters.
                // Without a match, the last worker to finish takes it to 0, enters, and stores its
                // empty list or null.
                Interlocked.Decrement(ref threadBarrierCount);
                if (good || Interlocked.Read(ref threadBarrierCount) <= 0)
                {
                    Interlocked.Increment(ref threadBarrierCount);
                    Stop();
                    // A match always writes parallelResult. A last worker with nothing writes it only while no
                    // match has been written, so it cannot overwrite a found file.
                    if (good) parallelResult = result;
                    else Interlocked.CompareExchange(ref parallelResult, result, null);
                }
                WaitHandles[index].Set();
            }
        }

        /// <summary>
        /// One event per default folder, indexed in queue order.
        /// </summary>
        private static ManualResetEvent[] WaitHandles;
        /// <summary>
        /// Number of workers still running; the finally block in search uses it as a barrier.
        /// </summary>
        private static long threadBarrierCount;
        /// <summary>
        /// Hand-off from the workers to SearchPathMultithreaded. Null means no worker stored a
        /// list.
        /// </summary>
        private static List<string> parallelResult;
        private static string SearchPathMultithreaded(string complexFileName)
        {
            if (CancelRequested) 
            {
                return null;
            }
            // A name that still looks absolute after extraction is returned without checking that
            // it exists. A cached name is matched exactly and case-sensitively before any scan.
            if (string.IsNullOrEmpty(complexFileName)) return null;
            string fileName = FileUtils.ExtractPath(complexFileName);
            if (FileUtils.IsAbsolutePath(fileName))
            {
                return fileName;
            }

            foreach (var file in FoundFiles)
            {
                if (file.Name == fileName)
                {
                    return file.Path;
                }
            }

            // All shared state is rebuilt for each call before any worker is queued: the handles,
            // a barrier count of one per folder, the fallback index, the result and the clock.
            WaitHandles = new ManualResetEvent[defaultDirs.Length];
            threadBarrierCount = defaultDirs.Length;
            current_handle_index = -1;
            parallelResult = null;
            start = DateTime.Now;
            for (int i = 0; i < defaultDirs.Length; i++)
            {
                WaitHandles[i] = new ManualResetEvent(false);
                
                ThreadPool.QueueUserWorkItem(new WaitCallback(search), new object[] { i, defaultDirs[i], fileName });
            }

            // Blocks until every worker has set its event. The workers do this in finally, so even
            // one that fails or returns early releases the wait.
            WaitHandle.WaitAll(WaitHandles);
            foreach (ManualResetEvent handle in WaitHandles) handle.Close();
            // Clears the cancel flag that a winning worker raised, so that the next search is not
            // cancelled at its first check.
            Reset();


            var result = parallelResult;
            if (result == null) return null;
            if (result.Count < 1) return null;
            // Only the first path in the winning list is used and cached.
            string found = result[0];
            // Caches even though parallelResult came from a worker; repeat lookups of the same name skip the
            // scan.
            foundFiles.Add(new FileAndPath(fileName, found));
            return found;
        }

        /// <summary>
        /// Public entry point. FileUtils always calls it with true.
        /// </summary>
        public static string SearchPath(string complexFileName, bool useMultithreading)
        {
            if (useMultithreading)
            {
                return SearchPathMultithreaded(complexFileName);
            }
            else
            {
                return SearchPath(complexFileName);
            }
        }

        private static string SearchPath(string complexFileName)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(complexFileName)) return null;
            string fileName = FileUtils.ExtractPath(complexFileName);
            if (FileUtils.IsAbsolutePath(fileName))
            {
                return fileName;
            }
            foreach (var file in FoundFiles)
            {
                if (file.Name == fileName)
                {
                    return file.Path;
                }
            }
            // Folders are tried in defaultDirs order, and the clock restarts for each one, so each
            // folder gets its own 30-second budget. The first hit is cached and returned.
            foreach (string defDir in defaultDirs)
            {
                if (CancelRequested)
                {
                    return null;
                }
                start = DateTime.Now;
                var result = SearchFiles(defDir, fileName, true);
                if (result != null && result.Count >= 1)
                {
                    string found = result[0];
                    foundFiles.Add(new FileAndPath(fileName, found));
                    return found;
                }
            }
            return null;
        }


        /// <summary>
        /// Depth-first search. Each pattern is matched in the top level of root, and then each
        /// subfolder is searched recursively in turn. With getFirstOnly, the first non-empty match
        /// returns at once from any depth. The method returns null when cancelled or over budget,
        /// and an empty list when nothing matches. The caller's loop skips a null from below and
        /// goes on to the next subfolder.
        /// </summary>
        public static List<string> SearchFiles(string root, string[] patterns, bool getFirstOnly)
        {
            if (CancelRequested)
            {
                return null;
            }
            // Checked on entry to every recursive call. Once past the limit, each remaining
            // subfolder returns null at once and the walk unwinds quickly.
            if ((DateTime.Now - start).TotalMilliseconds > limit_ms) return null;

            if (string.IsNullOrEmpty(root)) return null;
            if (patterns == null || patterns.Length < 1) return null;
            List<string> result = new List<string>();
            try
            {
                foreach (string searchPattern in patterns)
                {
                    if (CancelRequested)
                    {
                        return null;
                    }
                    try
                    {
                        // A folder that cannot be listed, for example because access is denied,
                        // counts as no match for that pattern.
                        string[] matchedFiles = Directory.GetFiles(root, searchPattern, SearchOption.TopDirectoryOnly);
                        if (matchedFiles == null) continue;
                        if (matchedFiles.Length < 1) continue;
                        result.AddRange(matchedFiles);
                        if (getFirstOnly)
                        {
                            return result;
                        }
                    }
                    catch { }
                }
                // An exception here or anywhere in the subfolder walk is swallowed by the outer
                // catch, and the method returns whatever was gathered so far.
                string[] matchedDirs = Directory.GetDirectories(root);
                if (matchedDirs == null || matchedDirs.Length < 1) return result;
                foreach (string matchedDir in matchedDirs)
                {
                    if (CancelRequested)
                    {
                        return null;
                    }
                    bool skip = false;
                    foreach (string defDir in defaultDirs)
                    {
                        // Subfolders that are themselves default roots are skipped, compared
                        // case-insensitively.
                        if (defDir.ToLower() == matchedDir.ToLower())
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (!skip)
                    {
                        List<string> deeper = SearchFiles(matchedDir, patterns, getFirstOnly);

                        if (deeper != null)
                        {
                            if (deeper.Count >= 1)
                            {
                                result.AddRange(deeper.ToArray());
                                if (getFirstOnly)
                                {
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Single-pattern overload. Unlike the array overload, getFirstOnly defaults to false here.
        /// </summary>
        public static List<string> SearchFiles(string root, string pattern, bool getFirstOnly = false)
        {
            return SearchFiles(root, new string[] { pattern }, getFirstOnly);
        }

        /// <summary>
        /// Process-wide flag checked by every search step; Stop is also called internally by the
        /// winning parallel worker, and SearchPathMultithreaded clears it with Reset.
        /// </summary>
        public static bool CancelRequested { get; private set; }

        /// <summary>
        /// Affects only this class's flag; FileUtils keeps a separate one.
        /// </summary>
        public static void Stop()
        {
            CancelRequested = true;
        }

        public static void Reset()
        {
            CancelRequested = false;
        }
    }
}
