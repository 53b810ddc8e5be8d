/*
 * Serves as the shared base for the scanners. Each derived scanner reports what it visits through
 * LastScannedObject and what it finds through the Store* methods. The base keeps per-instance
 * counters and a per-instance broken-item list, plus process-wide totals. Static state is shared
 * by every scanner: the cancel and pause flags, the pause event, the totals and the statistics
 * object. So Reset must run before a scan, and CancelAllScannersOperations, Pause and Resume act
 * on all scanners at once. A found item must pass a cap and the ignore list, and for registry
 * items a writable reopen, before LastBrokenObject counts it and updates the statistics.
 */
using ValleMex.Optimizer;
using Microsoft.Win32;
using Optimizer.Fixer;
using Optimizer.Localization;
using Optimizer.Utils;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Optimizer
{
    public abstract class BaseScanner
    {
        private string lastScannedObject = "";
        private string lastBrokenObject = "";
        
        /// <summary>
        /// Every setter and Store path checks this together with cancelRequested, and while either
        /// is true they drop further updates.
        /// </summary>
        private static bool scanDurationExceeded = false;
        /// <summary>
        /// Public and static, so one write stops every scanner. AuxInnerScanner and
        /// Scan_ActiveX_COM read it directly.
        /// </summary>
        public static bool cancelRequested = false;
        private int scannedItemsCount = 0;
        private int problemCount = 0;

        private DateTime last_add = DateTime.Now;
        private DateTime new_add;
        private static long epsilon = 700;

        private static ScanStatistics statistics = null;
        public static bool paused = false;
        /// <summary>
        /// Created signaled, so waits on it pass until Pause resets it.
        /// </summary>
        private static ManualResetEvent pauseHandle = new ManualResetEvent(true);
        /// <summary>
        /// A one-element array for WaitHandle.WaitAny. Reset stores the current pauseHandle in slot
        /// 0.
        /// </summary>
        private static ManualResetEvent[] handles = new ManualResetEvent[1];
        /// <summary>
        /// Interlocked.Increment keeps these totals exact when several scanners update them
        /// concurrently.
        /// </summary>
        public static int TotalProblemCount = 0;
        public static int TotalScannedItemsCount = 0;
        /// <summary>
        /// Each scanner gets its own BrokenItems list but shares the single IgnoredItems instance.
        /// </summary>
        public BaseScanner()
        {
            Problems = new BrokenItems();
            Ignored = IgnoredItems.GetInstance();
        }

        /// <summary>
        /// Runs Reset once, so the statistics object and the pause event exist before any scanner
        /// instance is used.
        /// </summary>
        static BaseScanner()
        {
            Reset();
        }

        /// <summary>
        /// Should be called before a start of a new scan
        /// </summary>
        public static void Reset()
        {
            paused = false;
            cancelRequested = false;
            TotalProblemCount = 0;
            TotalScannedItemsCount = 0;
            // A new statistics object each scan, with an entry for every section; LastBrokenObject
            // writes into it, so Reset must run before any problem is stored.
            statistics = new ScanStatistics(~ScanSections.None);
            FileUtils.Reset();
            FileSearcher.Reset();
            FixerShortcut.Reset();
            // A fresh, signaled event replaces any event left reset by an earlier pause. Slot 0 is
            // updated so that later waits use the new event.
            pauseHandle = new ManualResetEvent(true);
            handles[0] = pauseHandle;
        }
        protected static bool CancelScanRequested
        {
            get { return cancelRequested; }
        }
        public static bool ScanDurationExceeded
        {
            get { return scanDurationExceeded; }
            set 
            { 
                scanDurationExceeded = false;
            }
        }

        public static IOptimizerScanner ProblemSectionListener { set; get; }
        /// <summary>
        /// Set through SetSection; because it is static, it shows whichever scanner set it last.
        /// </summary>
        public static ScanSections ActiveSection { get; private set; }
        public abstract ScanSections Section { get; }
        protected static ManualResetEvent[] PauseHandles
        {
            get { return handles; }
        }
        /// <summary>
        /// The setter stores the value and adds exactly one to TotalProblemCount whatever the
        /// change. Only ProblemCount += 1 therefore keeps the total in step. The assignment is
        /// ignored while cancelled.
        /// </summary>
        public int ProblemCount
        {
            get
            {
                return problemCount;
            }
            set
            {
                if (CancelScanRequested || ScanDurationExceeded)
                {
                    return;
                }
                problemCount = value;
                Interlocked.Increment(ref TotalProblemCount);
            }
        }
        public BrokenItems Problems { get; private set; }
        public IgnoredItems Ignored { get; private set; }

        /// <summary>
        /// The setter records the text, raises ProblemCount by one and passes both to statistics
        /// under this scanner's Section. For example, the third stored problem updates that
        /// section's entry with count 3.
        /// </summary>
        public string LastBrokenObject
        {
            get { return lastBrokenObject; }
            set
            {
                if (CancelScanRequested || ScanDurationExceeded)
                {
                    return;
                }
                lastBrokenObject = value;
                LastBrokenObject_Common = value;
                ProblemCount += 1;
                statistics.UpdateProcessedObject(Section, lastBrokenObject, ProblemCount);
            }
        }

        public static string LastBrokenObject_Common { get; private set; }
        public static string LastScannedObject_Common { get; private set; }

        public static ScanStatistics Statistics { get { return statistics; } }

		/// <summary>
		/// Each assignment waits on the pause event first, so a paused scan stalls here inside the
		/// scanner's own loop. It then counts one scanned item and stamps new_add with the current
		/// time.
		/// </summary>
		public string LastScannedObject
        {
            get { return lastScannedObject; }
            set
            {
                try
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                    {
                        return;
                    }
                  
                    WaitHandle.WaitAny(PauseHandles);
                    lastScannedObject = value;

                    ScannedItemsCount += 1;
                    LastScannedObject_Common = value;

                    new_add = DateTime.Now;
                }
                catch (Exception e)
                {
                    Logger.Report_Error(e, "BaseScanner\nLastScannedObject");
                }
            }
        }    

        public void StoreInvalidRegistryKey(ScanSections section, string description, RegistryKeyEx key)
        {
            StoreInvalidItem(section, BrokenItemType.RegistryKey, description, key, null, null);
        }

        /// <summary>
        /// The value is null, so the item is stored only when section is
        /// ScanSections.TemporaryFiles. Any other section drops it at the empty-value check in
        /// StoreInvalidItem.
        /// </summary>
        public void StoreInvalidTemporaryFiles(ScanSections section, string description, RegistryKeyEx key)
        {
            StoreInvalidItem(section, BrokenItemType.TemporaryFiles, description, key, null, null);
        }

        /// <summary>
        /// Follows the same rule as ProblemCount: every accepted assignment adds one to
        /// TotalScannedItemsCount, and assignments are ignored while cancelled.
        /// </summary>
        public int ScannedItemsCount
        {
            get
            {
                return scannedItemsCount;
            }
            set
            {
                if (CancelScanRequested || ScanDurationExceeded)
                {
                    return;
                }
                scannedItemsCount = value;
                Interlocked.Increment(ref TotalScannedItemsCount);
            }
        }

        /// <summary>
        /// Every Store* call passes through here. The item is dropped at the 50-item cap or on
        /// cancel. TemporaryFiles and TaskScheduler sections get only an ignore check. Registry,
        /// file and shortcut items are validated and added, removed again if ignored, and otherwise
        /// reported through LastBrokenObject. Exceptions are reported and swallowed.
        /// </summary>
        private void StoreInvalidItem(ScanSections section, BrokenItemType type, string description,
                                      RegistryKeyEx root, string subKey, string value, bool isSafe = false)
        {
            try
            {
                // This is a per-scanner cap: the 51st and later items are discarded without being
                // counted.
                if (Problems.Count >= 50)
                    return;
                
                if (CancelScanRequested || ScanDurationExceeded) {
                    return;
                }
                if (Problems == null)
                {
                    Problems = new BrokenItems();
                    ProblemCount = 0;
                }

                if (string.IsNullOrEmpty(description))
                    description = "";

                // TemporaryFiles items skip root validation and never reach LastBrokenObject, so
                // they add nothing to ProblemCount or the statistics.
                if (section == ScanSections.TemporaryFiles)
                {
                    Problems.Add(new BrokenItem(section, type, description, root, subKey, value, false, false));
                    if (Ignored != null && Ignored.Contains(Problems[Problems.Count - 1]))
                        Problems.Remove(Problems[Problems.Count - 1]);
                    return;
                }

                // TaskScheduler items are matched against the ignore list by ValueName alone; like
                // TemporaryFiles items, they bypass the counters.
                if (section == ScanSections.TaskScheduler)
                {
                    Problems.Add(new BrokenItem(section, type, description, root, subKey, value, false, isSafe));
                    foreach(BrokenItem item in Ignored.List) {
                        if(item.ValueName == Problems[Problems.Count - 1].ValueName) {
                            Problems.Remove(Problems[Problems.Count - 1]);
                            return;
                        }
                    }
                    return;
                }

                // validation
                if (type == BrokenItemType.RegistryKey || type == BrokenItemType.RegistryValue)
                {
                    if (root == null)
                        return;
                }

                // File and shortcut items carry their file name in value, so an empty value drops
                // them; registry keys need no value.
                if (type != BrokenItemType.RegistryKey && string.IsNullOrEmpty(value))
                    return;

                if (string.IsNullOrEmpty(subKey))
                    subKey = "";

                switch (type)
                {
                    case BrokenItemType.RegistryKey:
                    case BrokenItemType.RegistryValue:
                        // The key is reopened by root.Name with write access, and a key that
                        // cannot be opened that way is not listed. The handle is closed at once;
                        // only the check matters.
                        RegistryKeyEx writableKey = Reg64Utils.OpenRegKey(root.Name, subKey, true);
                        if (writableKey == null)
                            return;
                        writableKey.Close();
                        Problems.Add(new BrokenItem(section, type, description, root, subKey, value, false, false));
                        break;
                    case BrokenItemType.File:
                    case BrokenItemType.Shortcut:
                        // File and shortcut items use a different BrokenItem constructor, in which
                        // subKey holds the file path and value holds the file name.
                        Problems.Add(new BrokenItem(section, description, value, subKey, true));
                        break;
                }
                // Contains takes a BrokenItem, so the candidate is built and added before the
                // ignore test and removed again if it matches.
                if (Ignored != null && Ignored.Contains(Problems[Problems.Count - 1]))
                {
                    Problems.Remove(Problems[Problems.Count - 1]);
                    return;
                }
                // Only items that survive the ignore check reach LastBrokenObject, which counts
                // them. The text is the root name, or the file name, followed by " in " and the
                // subKey or path.
                switch (type)
                {
                    case BrokenItemType.RegistryKey:
                    case BrokenItemType.RegistryValue:
                        LastBrokenObject = root.Name + " in " + subKey;
                        break;
                    case BrokenItemType.File:
                    case BrokenItemType.Shortcut:
                        LastBrokenObject = value + " in " + subKey;
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "BaseScanner\nStoreInvalidItem");
            }
        }

        private void CallUI(ScanSections section, string description)
        {
            Logger.Log_Message(section + "Found " + description);
            if (ProblemSectionListener != null)
                ProblemSectionListener.GetProblemSection(section.ToString());
        }

        protected void SetSection(ScanSections section)
        {
            ActiveSection = section;
        }

        public void StoreInvalidValue(ScanSections section, string description, RegistryKeyEx key, string value, bool isSafe = false)
        {
            StoreInvalidItem(section, BrokenItemType.RegistryValue, description, key, null, value, isSafe);
        }

        public void StoreInvalidTaskSchedule(ScanSections section, string description, RegistryKeyEx key, string value, bool isSafe = false)
        {
            StoreInvalidItem(section, BrokenItemType.TaskScheduler, description, key, null, value, isSafe);
        }

        /// <summary>
        /// A locked file is rejected before any other check, so it never reaches the problem list.
        /// </summary>
        public void StoreInvalidFile(ScanSections section, string description, string fileName, string filePath)
        {
            if (FileUtils.IsFileLocked(filePath))
                return;
            StoreInvalidItem(section, BrokenItemType.File, description, null, filePath, fileName);
        }

        public void StoreInvalidShortcut(ScanSections section, string description, string fileName, string filePath)
        {
            StoreInvalidItem(section, BrokenItemType.Shortcut, description, null, filePath, fileName);
        }

        public void StoreInvalidKey(ScanSections section, string description, RegistryKeyEx key, string subkey)
        {
            StoreInvalidItem(section, BrokenItemType.RegistryKey, description, key, subkey, null);
        }

        public void InitializeProblemObj()
        {
            Problems = new BrokenItems();
            // The field is cleared directly, since the property setter adds to TotalProblemCount.
            problemCount = 0;
        }

        /// <summary>
        /// Sets the shared cancel flag, then resumes so that any scanner blocked in
        /// LastScannedObject wakes, sees the flag and returns. The file and shortcut helpers are
        /// stopped as well.
        /// </summary>
        public static void CancelAllScannersOperations()
        {
            cancelRequested = true;
            Resume();
            FileUtils.Stop();
            FileSearcher.Stop();
            FixerShortcut.Stop();
        }

        /// <summary>
        /// Resetting the event makes the next WaitAny, in LastScannedObject or a scanner's Scan,
        /// block. Repeated calls do nothing because of the paused flag.
        /// </summary>
        public static void Pause()
        {
            if (paused)
                return;
            
            paused = true;

            if (pauseHandle == null)
                pauseHandle = new ManualResetEvent(true);
            pauseHandle.Reset();
        }

        /// <summary>
        /// Setting the event releases every thread waiting in WaitAny. A call while not paused does
        /// nothing.
        /// </summary>
        public static void Resume()
        {
            if (!paused)
                return;
            
            paused = false;

            if (pauseHandle == null)
                pauseHandle = new ManualResetEvent(true);
            pauseHandle.Set();
        }
    }
}
