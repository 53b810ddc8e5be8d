/*
 * Resolves a bare file name to a full path by recursively searching a fixed list of system
 * folders, keeping hits in a cache that can be saved to and loaded from an XML file. SearchPath
 * either walks the folders one by one or hands each folder to its own thread-pool worker; both
 * paths check the cache first and append new hits to it. All state is static and shared: the
 * cache, the cancel flag, the search start time, and the handles, counter and result slot of the
 * parallel path. Only one search should therefore run at a time. Stop cancels a running search and
 * Reset clears that request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Windows.Forms;

namespace ValleMex.Utils
{
    public class FileSearcher
    {
        /// <summary>
        /// The second entry swaps the x86 folder name for the plain one, because a 32-bit process
        /// is given the x86 folder for SpecialFolder.ProgramFiles. The System and windir entries
        /// overlap; SearchFiles handles this by skipping subfolders that are themselves in this
        /// list.
        /// </summary>
        static string[] defaultDirs = new string[]{
            Optimization.ProgramFilesx86(),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace("Program Files (x86)", "Program Files"),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetEnvironmentVariable("windir") + @"\" + "System",
            Environment.GetEnvironmentVariable("windir")
        };

        /// <summary>
        /// Set before each search. SearchFiles compares the elapsed time against limit_ms on every
        /// recursive call.
        /// </summary>
        static DateTime start;
        static int limit_ms = 30000;//30 seconds
        /// <summary>
        /// A relative name, so it resolves against the process's current directory. The content is
        /// XML despite the extension.
        /// </summary>
        static string foundFiles_FileName = "ff.bin";

        [Serializable]
        public class FileAndPath
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public FileAndPath() { Name = ""; Path = ""; }

            public FileAndPath(string name, string path)
            {
                this.Name = name;
                this.Path = path;
            }

            /// <summary>
            /// Shows the file name with the folder part of Path: Name "a.dll" and Path
            /// "C:\Windows\a.dll" give "a.dll in C:\Windows". If either part is empty, the result
            /// is "Empty".
            /// </summary>
            public override string ToString()
            {
                if(string.IsNullOrEmpty(Name))
                {
                    return "Empty";
                }
                if(string.IsNullOrEmpty(Path))
                {
                    return "Empty";
                }
                return string.Format("{0} in {1}", Name, System.IO.Path.GetDirectoryName(Path));
            }
        }

        static List<FileAndPath> foundFiles;
        /// <summary>
        /// The first access loads the cache from the default file, so callers get a list, possibly
        /// empty, and never null.
        /// </summary>
        public static List<FileAndPath> FoundFiles
        {
            get {
                if(foundFiles == null)
                {
                    LoadFoundFiles();
                    return foundFiles;
                }
                return foundFiles;
            }
        }

        /// <summary>
        /// Checked throughout the search methods. Once set, they return null until Reset clears it.
        /// </summary>
        public static bool CancelRequested
        {
            get;
            private set;
        }

        /// <summary>
        /// Writes nothing for an empty file name or for an empty or never-loaded cache. Otherwise
        /// FileMode.Create replaces any existing file with the full list.
        /// </summary>
        public static void SaveFoundFiles(string fileName)
        {
            if(string.IsNullOrEmpty(fileName))
            {
                return;
            }
            if(foundFiles == null || foundFiles.Count<1)
            {
                return;
            }
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<FileAndPath>));
                if (xmlSerializer != null)
                {
                    using (FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        xmlSerializer.Serialize(file, foundFiles);
                    }
                }
            }
            catch (Exception exc)
            {
                Notifier.DebugError(exc);
            }
        }

        public static void SaveFoundFiles()
        {
            SaveFoundFiles(foundFiles_FileName);
        }

        public static void LoadFoundFiles()
        {
            LoadFoundFiles(foundFiles_FileName);
        }

        /// <summary>
        /// Starts from an empty list, so a missing file, a failed read or a result of the wrong
        /// type leaves an empty cache rather than a null one.
        /// </summary>
        public static void LoadFoundFiles(string fileName)
        {
            foundFiles = new List<FileAndPath>();
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            if(!File.Exists(fileName))
            {
                return;
            }
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<FileAndPath>));
                if (xmlSerializer != null)
                {
                    using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        foundFiles = xmlSerializer.Deserialize(file) as List<FileAndPath>;
                    }
                    if (foundFiles == null)
                    {
                        foundFiles = new List<FileAndPath>();
                    }
                }
            }
            catch (Exception exc)
            {
                Notifier.DebugError(exc);
            }
        }

        /// <summary>
        /// Written by whichever worker publishes under the rule in search, and read by
        /// SearchPathMultithreaded after every worker has signalled.
        /// </summary>
        static List<string> parallelResult;
        /// <summary>
        /// Worker for one default folder. The first worker that finds a match, or the last to
        /// finish, cancels the others and publishes its result to parallelResult.
        /// </summary>
        private static void search(Object data)
        {
            bool found = false;
            List<string> files = null;
            // A fallback handle slot, replaced below by the index passed in when that index lies
            // within WaitHandles.
            int handleIndex = current_handle_index++;
            try
            {
                if (data == null)
                {
                    return;
                }
                Object[] args = data as Object[];
                if (args == null || args.Length < 1)
                {
                    return;
                }
                int threadIndex;
                // Arguments arrive as index, folder and file name, in the order
                // SearchPathMultithreaded packs them.
                int.TryParse(args[0].ToString(), out threadIndex);
                if (threadIndex >= 0 && threadIndex < WaitHandles.Length)
                {
                    handleIndex = threadIndex;
                }
                string dir = args[1].ToString();
                if (string.IsNullOrEmpty(dir))
                {
                    return;
                }
                string foundFileName = args[2].ToString();
                if (string.IsNullOrEmpty(foundFileName))
                {
                    return;
                }
                // Timing and cancellation come from the shared start time and CancelRequested, so
                // a Stop from another worker makes this call return null soon after.
                files = SearchFiles(dir, foundFileName, true);
                if (files != null && files.Count > 0)
                {
                    found = true;
                }
            }
            catch (Exception exc)
            {
                Logger.Report_Error(exc, "FileSearcher\nThreadPoolCallback");
            }
            finally
            {
                // Only a worker without a match counts down, so the last finishing thread sees zero
                // and publishes an empty result only when no worker found anything.
                if (found || Interlocked.Decrement(ref threadBarrierCount) <= 0)
                {
                    // Raising the count again keeps it above zero for the remaining workers. With
                    // five folders and a hit in one worker, the four others take it from 5 plus 1
                    // down to 2, so none of them overwrites the published result. If two workers
                    // both find a match, both publish and the later write wins.
                    Interlocked.Increment(ref threadBarrierCount);
                    // Cancels the other workers' searches so that WaitAll returns sooner.
                    Stop();
                    parallelResult = files;
                }
                // Set in finally so WaitAll in SearchPathMultithreaded never waits on a worker that threw or
                // returned early.
                WaitHandles[handleIndex].Set();
            }
        }

        static ManualResetEvent[] WaitHandles;
        static long threadBarrierCount = 0;
        static int current_handle_index = -1;
        private static string SearchPathMultithreaded(string complexFileName)
        {
            if (CancelRequested)
            {
                return null;
            }
            if (string.IsNullOrEmpty(complexFileName))
            {
                return null;
            }
            string FileName = FileUtils.ExtractPath(complexFileName);
            if (FileUtils.IsAbsolutePath(FileName))
            {
                return FileName;
            }

            foreach (FileAndPath cached in FoundFiles)
            {
                if (cached.Name == FileName)
                {
                    return cached.Path;
                }
            }

            // One handle per default folder; each worker sets its own handle when it finishes.
            WaitHandles = new ManualResetEvent[defaultDirs.Length];

            // The counter starts at the number of workers, and the start time is set once for all
            // of them, so the workers share a single 30-second budget.
            threadBarrierCount = defaultDirs.Length;
            current_handle_index = -1;
            start = DateTime.Now;
            for (int i = 0; i < defaultDirs.Length; i++)
            {
                WaitHandles[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(new WaitCallback(search), new Object[] { i, defaultDirs[i], FileName });
            }
            // Blocks until every worker has signalled. WaitHandle.WaitAll with several handles
            // requires a thread in a multithreaded apartment.
            WaitHandle.WaitAll(WaitHandles);
            foreach (ManualResetEvent handle in WaitHandles)
                handle.Close();
            // Clears the cancel flag set by the winning worker so the next search is not refused.
            // This also clears any Stop a caller issued in the meantime.
            Reset();
            if (parallelResult == null || parallelResult.Count < 1)
            {
                return null;
            }
            string first = parallelResult[0];
            // foundFiles is non-null here because reading FoundFiles above already loaded it.
            foundFiles.Add(new FileAndPath(FileName, first));
            return first;
        }

        /// <summary>
        /// Both variants return one of the following: the absolute path unchanged, a cached path,
        /// or the first match. They return null when nothing is found, the input is empty or a
        /// cancel is pending.
        /// </summary>
        public static string SearchPath(string complexFileName, bool useMultithreading)
        {
            if(useMultithreading)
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
            if(CancelRequested)
            {
                return null;
            }
            if(string.IsNullOrEmpty(complexFileName))
            {
                return null;
            }
            string FileName = FileUtils.ExtractPath(complexFileName);
            if(FileUtils.IsAbsolutePath(FileName))
            {
                return FileName;
            }

            foreach(FileAndPath cached in FoundFiles)
            {
                if(cached.Name == FileName)
                {
                    return cached.Path;
                }
            }

            foreach (string dir in defaultDirs)
            {
                if(CancelRequested)
                {
                    return null;
                }
                // The clock restarts for each folder, so in this variant every default folder gets
                // its own 30-second budget.
                start = DateTime.Now;
                List<string> files = SearchFiles(dir, FileName, true);
                if (files != null && files.Count >= 1)
                {
                    string first = files[0];
                    foundFiles.Add(new FileAndPath(FileName, first));
                    return first;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first: matches in root itself are gathered pattern by pattern before any
        /// subfolder is visited. Returns null on cancel, timeout or empty input. With getFirstOnly
        /// it returns as soon as one pattern or subtree yields any matches, which may be several
        /// files.
        /// </summary>
        public static List<string> SearchFiles(string root, string[] patterns, bool getFirstOnly)
        {
            if(CancelRequested)
            {
                return null;
            }
            if((DateTime.Now - start).TotalMilliseconds > limit_ms)
            {
                return null;
            }
            if(string.IsNullOrEmpty(root))
            {
                return null;
            }
            if(patterns == null || patterns.Length<1)
            {
                return null;
            }
            List<string> files = new List<string>();
            try
            {
                foreach (string pattern in patterns)
                {
                    if(CancelRequested)
                    {
                        return null;
                    }
                    try
                    {
                        // Errors for a single pattern, such as access denied, are ignored, and the
                        // next pattern is tried.
                        string[] res = Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly);
                        if (res != null && res.Length >= 1)
                        {
                            files.AddRange(res);
                            if (getFirstOnly)
                            {
                                return files;
                            }
                        }
                    }
                    catch { }
                }
                string[] dirs;
                dirs = Directory.GetDirectories(root);
                if (dirs == null || dirs.Length < 1)
                {
                    return files;
                }
                foreach (string dir in dirs)
                {
                    if(CancelRequested)
                    {
                        return null;
                    }
                    bool found = false;
                    foreach(string defaultDir in defaultDirs)
                    {
                        // Subfolders that are themselves default folders are skipped, for example
                        // the system folder under windir, so the same tree is not searched twice.
                        if(defaultDir.ToLower() == dir.ToLower())
                        {
                            found = true;
                            break;
                        }
                    }
                    if(found)
                    {
                        continue;
                    }
                    // After a timeout every deeper call returns null and adds nothing, but the
                    // loop continues and the matches already gathered at this level are still
                    // returned.
                    List<string> res = SearchFiles(dir, patterns, getFirstOnly);
                    if (res != null && res.Count >= 1)
                    {
                        files.AddRange(res.ToArray());
                        if (getFirstOnly)
                        {
                            return files;
                        }
                    }
                }
            }
            catch{}

            return files;
        }

        /// <summary>
        /// Single-pattern form. getFirstOnly defaults to false, which collects every match under
        /// root within the time limit.
        /// </summary>
        public static List<string> SearchFiles(string root, string pattern, bool getFirstOnly=false)
        {
            return SearchFiles(root, new string[] { pattern }, getFirstOnly);
        }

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
