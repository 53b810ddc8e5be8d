/*
 * Deletes a batch of broken items (files, shortcuts, registry keys and values, and scheduled-task
 * keys) and reports progress through events. Fix returns early on re-entry or empty input, raises
 * FixStarted, resets all counters, builds a ScanStatistics from the sections of enabled items, and
 * then runs fix. fix walks the items in order through _FixItems and ends with exactly one of
 * FixCompleted or FixAborted. Each item passes through SetLastScannedObject, whose setter feeds
 * the statistics and throttles Updated events. Every successful deletion sets LastFixedObject,
 * whose setter increments the fixed count. All of this runs on the calling thread.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Optimizer.Fixer
{
    public sealed class Fixer
    {
        /// <summary>
        /// Snapshot passed with Updated; the counts are copied when the object is built, so later
        /// progress does not change an instance already handed to a handler.
        /// </summary>
        public class FixerEventArgs : EventArgs {
            public String LastScannedObject{get;private set;}
            public String LastFixedObject {get;private set;}
            public Int32 ScannedObjectsCount{get; private set;}
            public Int32 FixedItemsCount{get; private set;}
            public ScanSections Section { get; private set; }

            public FixerEventArgs(ScanSections section, String lastScannedObject, Int32 scannedObjectsCount,
                String lastFixedObject, Int32 fixedObjectsCount) {
                this.LastScannedObject=lastScannedObject;
                this.LastFixedObject=lastFixedObject;
                this.ScannedObjectsCount = scannedObjectsCount;
                this.FixedItemsCount = fixedObjectsCount;
                this.Section = section;
            }
        }

        /// <summary>
        /// Ignored comes from IgnoredItems.GetInstance; some fix paths add the items they handled
        /// to it.
        /// </summary>
        public Fixer() {
            this.Ignored = IgnoredItems.GetInstance();

        }
        public IgnoredItems Ignored { get; private set; }
        public Boolean IsFixing{get; private set;}
        public DateTime StartedAt{get; private set;}
        public DateTime CompletedAt{get; private set;}

        /// <summary>
        /// Static, so one flag is shared by every Fixer instance; Reset sets it back to false for
        /// all of them.
        /// </summary>
        private static Boolean cancelRequested=false;
        private static Boolean CancelRequested { get { return cancelRequested;} }

        private BrokenItems files;
        private BrokenItems problems;
        private BrokenItems shortcuts;
        private BrokenItems regkeys;
        private ScanSections _section;
        private String lastFixedObject;
        private Int32 countOfFixedObjects;

        /// <summary>
        /// Each assignment increments the count, even when the same name is assigned again, so the
        /// count is the number of assignments. It needs statistics to be non-null, which Fix
        /// guarantees before fix runs.
        /// </summary>
        public String LastFixedObject {
            get { return lastFixedObject;}
            private set {
                lastFixedObject=value;
                Interlocked.Increment(ref countOfFixedObjects);
                this.statistics.UpdateProcessedObject(_section, this.lastFixedObject, this.CountOfFixedObjects);
            }
        }
        public Int32 CountOfFixedObjects { get { return countOfFixedObjects; } }

        public Int32 TotalCountOfObjects{ get; private set; }

        private Thread fixerThread;

        /// <summary>
        /// Static, so a new rate applies to every instance. The throttle in LastScannedObject
        /// compares against it in milliseconds.
        /// </summary>
        public static long RefreshRate { get { return epsilon; } set { epsilon = value; } }

        private static long epsilon = 700; //ms
        private ScanStatistics statistics;
        private String lastScannedObject;
        private DateTime new_add;
        /// <summary>
        /// Initialized when the object is built, so the first Updated event fires only once more
        /// than epsilon ms have passed since construction.
        /// </summary>
        private DateTime last_add = DateTime.Now;
        /// <summary>
        /// Once cancellation is requested, assignments are ignored entirely. Otherwise the setter
        /// bumps the scanned count, updates statistics, and raises Updated only when strictly more
        /// than epsilon ms have passed since the last event. With 700 ms, assignments at 300 ms and
        /// 800 ms after the last event produce one event, at 800.
        /// </summary>
        public String LastScannedObject {
            get { return lastScannedObject;}
            private set {
                if(CancelRequested)
                    return;
                lastScannedObject=value;
                Interlocked.Increment(ref countOfScannedObjects);
                this.statistics.UpdateInspectedObject(_section, this.lastScannedObject, this.CountOfScannedObjects);
                new_add = DateTime.Now;
                if ((new_add - last_add).TotalMilliseconds > epsilon) {
                    this.OnUpdated(new FixerEventArgs(_section, lastScannedObject, CountOfScannedObjects, lastFixedObject, CountOfFixedObjects));
                    last_add =new_add;

                }



            }
        }

        private Int32 countOfScannedObjects;
        public Int32 CountOfScannedObjects { get { return countOfScannedObjects; } }
        
        /// <summary>
        /// Clears the shared cancel flag, the counters and statistics, and replaces the four item
        /// lists. Fix then overwrites problems with the caller's list, so the call order in Fix
        /// matters.
        /// </summary>
        public void Reset()
        {
            Fixer.cancelRequested = false;
            this.TotalCountOfObjects = 0;
            this.countOfScannedObjects = 0;
            this.countOfFixedObjects = 0;
            this.lastFixedObject = "";
            this.lastScannedObject = "";
            statistics = null;

            this.files = new BrokenItems();
            this.shortcuts = new BrokenItems();
            this.regkeys = new BrokenItems();
            this.problems = new BrokenItems();
        }
        /// <summary>
        /// Cancellation is checked both before and after the work. Any exception escaping _FixItems
        /// is logged and reported as an abort, so each run raises only one end event.
        /// </summary>
        private void fix()
        {
            try
            {
                if (CancelRequested)
                {
                    this.OnFixAborted(new EventArgs());
                    return;
                }

                _FixItems();


                if (CancelRequested)
                    this.OnFixAborted(new EventArgs());
                else
                    this.OnFixCompleted(EventArgs.Empty);
            }
            catch (Exception e)
            {
                this.OnFixAborted(EventArgs.Empty);
                Utils.Logger.Report_Error(e, this.ToString() + "\nfix");

            }
        }
        /// <summary>
        /// _section must be set before the property assignment, because the setter reads it for the
        /// statistics and the Updated event.
        /// </summary>
        void SetLastScannedObject(string lastScannedObject, ScanSections section) {
            _section = section;
            this.LastScannedObject = lastScannedObject;
        }

        /// <summary>
        /// Iterates by index over the caller's list. Disabled items are skipped without being
        /// counted as scanned. Exceptions are caught per item, so one failure does not stop the
        /// remaining items.
        /// </summary>
        void _FixItems() {
            if (CancelRequested)
                return;
            if (problems == null || problems.Count < 1)
                return;
            for (int j = 0; j < problems.Count; j++) {
                if (CancelRequested)
                    return;
                try {
                    if (!problems[j].FixEnabled)
                        continue;
                    SetLastScannedObject(problems[j].ValueName, problems[j].Section);
                    switch (problems[j].Type) {
                        case BrokenItemType.File:
                        case BrokenItemType.Shortcut:
                            // For file-like items, SubKey holds the path that is deleted.
                            try {
                                File.Delete(problems[j].SubKey);
                                problems[j].IsFixed = true;
                                LastFixedObject = problems[j].ValueName;
                            }
                           catch (PathTooLongException) {
                               Helper.WinApi.DeleteLongPathFile(problems[j].SubKey);
                               problems[j].IsFixed = true;
                               LastFixedObject = problems[j].ValueName;
                            } 
                           catch (Exception) {
                               // Other failures, such as a read-only attribute making File.Delete
                               // throw, are retried once after resetting the attributes to Normal.
                               try {
                                   File.SetAttributes(problems[j].SubKey, FileAttributes.Normal);
                                    File.Delete(problems[j].SubKey);
                               }
                               catch (Exception e1) {
                                   Utils.Logger.Report_Error(e1, this.ToString() + "\nFixFiles", problems[j]);
                                   // The file is still there, so it is not counted as fixed.
                                   break;
                               }

                               LastFixedObject = problems[j].ValueName;

                                 problems[j].IsFixed = true;
                                 
                               if (Ignored != null)
                                        Ignored.Add(problems[j]);

                            }
                            break;

                        case BrokenItemType.RegistryKey:
                        case BrokenItemType.RegistryValue:
                            try {
                                // Passing false to DeleteValue means a missing value does not
                                // throw. Key items remove the tree under RegKey instead.
                                if (problems[j].Type == BrokenItemType.RegistryValue)
                                    problems[j].RegKey.DeleteValue(problems[j].ValueName,false);
                                else
                                    problems[j].RegKey.DeleteSubKeyTree("");
                                LastFixedObject=problems[j].ToString();
                                problems[j].IsFixed = true;
                                
                                if (Ignored != null)
                                    Ignored.Add(problems[j]);
                            }
                            catch (Exception e1) {
                                Utils.Logger.Report_Error(e1, ToString() + "\nFixRegEntries", problems[j]);
                                this.LastFixedObject=problems[j].ToString();
                                problems[j].IsFixed=true;
                                if (Ignored != null)
                                    Ignored.Add(problems[j]);
                           
                            }
                            break;
                        case BrokenItemType.TaskScheduler:
                        {
                            try {
                                // Task items remove the subkey named ValueName under RegKey.
                                // RegistryKey.DeleteSubKey throws if that subkey has children of
                                // its own.
                                problems[j].RegKey.DeleteSubKey(problems[j].ValueName);
                                LastFixedObject=problems[j].ToString();
                                problems[j].IsFixed = true;
                            }
                            catch (Exception e1) {
                                Utils.Logger.Report_Error(e1, ToString() + "\nFixRegEntries", problems[j]);
                                this.LastFixedObject=problems[j].ToString();
                                problems[j].IsFixed=true;
                                if (Ignored != null)
                                    Ignored.Add(problems[j]);
                           
                            }
                        }
                        break;
                    }
                }
                catch (Exception e) {
                    Utils.Logger.Report_Error(e, ToString() + "\n_FixItems");

                }
            }
        }

        
        /// <summary>
        /// Returns quietly when a fix is already running or the list is null or empty. Events are
        /// raised only after these checks pass.
        /// </summary>
        public void Fix(BrokenItems items)
        {
            if (this.IsFixing)
                return;
            if (items == null || items.Count < 1)
                return;

            OnFixStarted(EventArgs.Empty);
            Reset();
            this.TotalCountOfObjects = items.Count;

            // Only enabled items contribute sections. Two enabled items in different sections
            // yield both flags, so statistics track exactly the sections that will be touched.
            ScanSections sections = ScanSections.None;
            foreach (var item in items) {
                if(item.FixEnabled)
                    sections |= item.Section;
            }

            this.problems = items;
            statistics = new ScanStatistics(sections);
            // Exceptions from fix are already caught inside it; this outer catch turns anything
            // else into an abort.
            try { fix(); }
            catch { OnFixAborted(EventArgs.Empty); }

        }
        /// <summary>
        /// Depth-first: each child is emptied before it is checked. A directory holding only empty
        /// subdirectories is removed as well, while startLocation itself is never deleted.
        /// </summary>
        private static void DeleteEmptyDirectory(string startLocation)
        {
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                DeleteEmptyDirectory(directory);
                if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        public event EventHandler<EventArgs> FixStarted;

        private void OnFixStarted(EventArgs e)
        {
            // IsFixing is set before handlers run, so a handler calling Fix gets an immediate
            // return.
            this.IsFixing = true;
            StartedAt = DateTime.Now;
            if (FixStarted != null)
                FixStarted(this, e);
        }

        public event EventHandler<EventArgs> FixCompleted;

        private void OnFixCompleted(EventArgs e)
        {
            // Clears IsFixing before notifying, so a FixCompleted handler can start a new run.
            this.IsFixing = false;
            CompletedAt = DateTime.Now;
            if (FixCompleted != null)
                FixCompleted(this, e);
        }

        public event EventHandler<EventArgs> FixAborted;

        private void OnFixAborted(EventArgs e)
        {
            // Leaves the same end state as completion, so callers tell the two outcomes apart only
            // by which event fired.
            this.IsFixing = false;
            CompletedAt = DateTime.Now;
            if (FixAborted != null)
                FixAborted(this, e);
        }
        public event EventHandler<FixerEventArgs> Updated;

        /// <summary>
        /// Raised from inside the fixing loop on the fixing thread, so handlers delay the next item
        /// until they return.
        /// </summary>
        void OnUpdated(FixerEventArgs e) {
            if (Updated != null)
                Updated(this, e);
        }
    }
}
