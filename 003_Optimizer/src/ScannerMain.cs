/*
 * Runs the requested scanners one after another and gathers their findings into one list, and
 * hands a list to the fixer when asked. Before each requested area it clears BaseScanner's shared
 * duration flag and starts a background thread that raises the flag once the allowed time has
 * passed. It then runs the matching scanner. Cancellation, pause, statistics and problem counts
 * all live in static BaseScanner state, so every instance of this class sees the same values.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Collections.Generic;
using Optimizer.Utils;
using System.ComponentModel;

namespace Optimizer
{
    /// <summary>
    /// This class holds the scanner and fixer for scanning the selected area.
    /// </summary>
    public class ScannerMain
    {
        /// <summary>
        /// Time budget for each area, used by MonitorScanDuration: 30 seconds, extended by any time
        /// spent paused. Setting it to TimeSpan.MinValue turns the monitor off.
        /// </summary>
        TimeSpan scanAllowedDuration = new TimeSpan(0, 0, 30);

        /// <summary>
        /// Replaced by a new list on each ScanSelectedItems call, and that same list is what the
        /// call returns.
        /// </summary>
        public BrokenItems problems; //holds the broken items

        /// <summary>
        /// Scanns the given scan items collection 
        /// and outputs the suggestions against keyword.
        /// </summary>
        /// <param name="ScanItems">Items to give the required result.</param>
        /// <returns>List<Items>scanitem_Windows:</returns>
        public BrokenItems ScanSelectedItems(String ScanItems, ValleMex.Optimizer.IOptimizerScanner problemSectionListener, DoWorkEventArgs e)
        {

            Optimizer.Utils.Logger.CreateLoggerFile();
                                    Logger.Log("Scanned Started " + DateTime.Now.ToString());
            problems = new BrokenItems();
            // Stored in a static, so it must be set before any scanner runs, and it applies to all
            // scanners.
            BaseScanner.ProblemSectionListener = problemSectionListener;
            // Splits on commas only, with no trimming. "Fonts, Shortcuts" yields " Shortcuts",
            // which matches no case below and is skipped without notice.
            string[] items = ScanItems.Split(',');
            
            new ValleMex.Optimizer.OptimizerScanner();
            foreach (String item in items)
            {
                // Cleared before each area so a timeout in one area doesn't carry into the next.
                // The monitor started here counts from this point.
                BaseScanner.ScanDurationExceeded = false;
                MonitorScanDuration();

                Logger.Log("Scanned Area : " + item);
                // Cancellation is checked only between areas, so an area already running isn't
                // interrupted here. Findings gathered before the break are still returned.
                if (BaseScanner.cancelRequested)
                {
                    break;
                }
                // Names must match exactly, including case. Each area gets a fresh scanner, and
                // its findings are appended in the order the areas were listed.
                switch (item)
                {
                    case "ActiveXCOM":
                        problems.AddRange(new Scan_ActiveX_COM().Scan());
                        break;
                    case "SharedDLLs":
                        problems.AddRange(new Scan_SharedDLLs().Scan());
                        break;
                    case "RecentDocs":
                        problems.AddRange(new Scan_RecentDocs().Scan());
                        break;
                    case "Shortcuts":
                        problems.AddRange(new Scan_ShortcutScanner().Scan());
                        break;
                    case "ApplicationPaths":
                        problems.AddRange(new Scan_ApplicationPaths().Scan());
                        break;
                    case "ApplicationSettings":
                        problems.AddRange(new Scan_ApplicationSettings().Scan());
                        break;
                    case "Explorer":
                        problems.AddRange(new Scan_Explorer().Scan());
                        break;
                    case "FilePathReference":
                        problems.AddRange(new Scan_FilePathReference().Scan());
                        break;
                    case "HelpFiles":
                        problems.AddRange(new Scan_HelpFiles().Scan());
                        break;
                    case "Fonts":
                        problems.AddRange(new Scan_Fonts().Scan());
                        break;
                    case "ShellExtensions":
                        problems.AddRange(new Scan_ShellExtensions().Scan());
                        break;
                    case "UninstallEntries":
                        problems.AddRange(new Scan_UninstallEntries().Scan());
                        break;
                    case "StartUpItems":
                        problems.AddRange(new Scan_StartupItems().Scan());
                        break;
                    case "TemporaryFiles":
                        problems.AddRange(new Scan_TemporaryFiles().Scan());
                        break;
                }
            }
            Logger.Log("Scanned Ended " + DateTime.Now.ToString());
            return problems;
        }

        /// <summary>
        /// Starts a background thread that sets BaseScanner.ScanDurationExceeded once elapsed time
        /// passes the budget, then exits. Being a background thread, it doesn't keep the process
        /// alive. Returns null when monitoring is off.
        /// </summary>
        protected Thread MonitorScanDuration()
        {
            if (scanAllowedDuration == TimeSpan.MinValue)
                return null;

            TimeSpan allowed_time = scanAllowedDuration;

            Thread thread = new Thread(() =>
            {
                DateTime start_time = DateTime.Now;
                DateTime time = DateTime.MinValue;
                TimeSpan time_diff = TimeSpan.MinValue;
                Stopwatch sw = new Stopwatch();
                bool paused = false;

                while (true)
                {
                    time = DateTime.Now;
                    // Elapsed time is taken at the top of each pass, before any pause wait.
                    time_diff = time - start_time;

                    sw.Reset();
                    sw.Start();

                    // While scanners are paused, the thread waits in 100 ms steps and the
                    // Stopwatch measures how long the wait lasted.
                    while (BaseScanner.paused)
                    {
                        paused = true;
                        Thread.Sleep(100);
                    }

                    sw.Stop();

                    // Pause time is added to the budget so pausing doesn't use up scan time. For
                    // example, a 12 s pause turns a 30 s budget into 42 s.
                    if (paused)
                    {
                        paused = false;
                        allowed_time += sw.Elapsed;
                    }

                    if (time_diff > allowed_time)
                    {
                        BaseScanner.ScanDurationExceeded = true;
                        return;
                    }

                    // Checks twice a second, so the flag can be raised up to about half a second
                    // after the budget runs out.
                    Thread.Sleep(500);
                }
            });

            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Fixes the given problem list return by the scanner.
        /// This method fixes only the problems with 'true' fix flag.
        /// </summary>
        /// <param name="problemsToFix">Problems to be fixed</param>
        public void FixError(BrokenItems problemsToFix)
        {
            // Hands the whole list to the fixer, which decides which items get fixed.
            new Optimizer.Fixer.Fixer().Fix(problemsToFix);
        }

        public void CancelScanRequest()
        {
            // Delegates to BaseScanner, whose cancelRequested flag ScanSelectedItems checks before
            // starting each area.
            BaseScanner.CancelAllScannersOperations();
        }

        #region Scanner Properties

        /// <summary>
        /// Gets the last scanned section
        /// </summary>
        public string LastScannedObject
        {
            get
            {
                // Reads static BaseScanner state, so the value reflects the latest scan made
                // through any instance.
                return BaseScanner.LastScannedObject_Common;
            }
        }

        /// <summary>
        /// Gets the total number of problems found
        /// </summary>
        public int ProblemCount
        {
            get
            {
                return BaseScanner.TotalProblemCount;
            }
        }

        /// <summary>
        /// Gets the statistics of the current scanning operation
        /// </summary>
        public ScanStatistics Statistics
        {
            get
            {
                return BaseScanner.Statistics;
            }
        }

        #endregion Scanner Properties
    }
}
