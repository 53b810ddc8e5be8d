/*
 * Runs a scan and a later fix on one BackgroundWorker, and reports state through events. StartScan
 * stores the requested ScanSections, rebinds the worker to _startScan and runs it. _startScan
 * opens a timestamped log, resets the static BaseScanner counters, turns the section flags into a
 * comma list and hands it to ScannerMain; the returned BrokenItems are kept in problems. StartFix
 * rebinds the same worker to _startfix, which passes those problems to ScannerMain.FixError.
 * Pause, resume and stop change _OptimizerScannerStatus and forward to BaseScanner, and the
 * completion handlers record times and raise the completed or aborted events.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Xml;
using ValleMex.Optimizer;
using Optimizer;
using Optimizer.Fixer;

#endregion

namespace ValleMex.Optimizer
{
    public class OptimizerScanner : IOptimizerScanner
    {
        /// <summary>
        /// {0} receives a 17-digit stamp in yyyyMMddHHmmssfff form, so for years 2000 to 2999 the
        /// name starts with log_Optimizer_2, which is the pattern _cleanupLogFiles matches.
        /// </summary>
        private const string LOG_FILENAME = "log_Optimizer_{0}.txt";
        /// <summary>
        /// StartScan sets this just before the worker starts, and GetSelectedScanAreas reads it on
        /// the worker thread.
        /// </summary>
        ScanSections sections;
        public const uint SW_SHOW = 5;

        #region Event Definition

        public event EventHandler<EventArgs> ScanStarted;
        public event EventHandler<EventArgs> ScanCompleted;
        public event EventHandler<EventArgs> ScanAborted;

        public event EventHandler<EventArgs> FixStarted;
        public event EventHandler<EventArgs> FixCompleted;
        public event EventHandler<EventArgs> FixAborted;

        /// <summary>
        /// PauseScan, ResumeScan and StopScan raise this on the caller's thread; ProgressPercentage
        /// carries optimizerProgressValue and UserState carries the new status.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> ScanProgressCallback;
        public event EventHandler<ProgressChangedEventArgs> FixProgressCallback;

        #endregion

        #region DataMembers

        public string scanStatus = string.Empty;
        private object _methodMutex = new object();
        private object _workMutex = new object();
        string Section = "";
        private string _logFile;
        /// <summary>
        /// Does the actual scanning and fixing; ScanSelectedItems and FixError are called from the
        /// worker handlers.
        /// </summary>
        public ScannerMain scannerMain = new ScannerMain();

        /// <summary>
        /// Stays int.MinValue until SetScanProgress stores a value, so a pause or stop before any
        /// progress report sends int.MinValue as the percentage.
        /// </summary>
        public int optimizerProgressValue = int.MinValue;
        public int progressBarIncrement;
        /// <summary>
        /// Decides which of PauseScan, ResumeScan, StopScan and StopFix take effect; it is written
        /// on the worker thread in _startScan and on the caller's thread in the control methods.
        /// </summary>
        private OptimizerScannerStatus _OptimizerScannerStatus;

        string lbl = "Scheduled as: ";

        public string values = "";

        public XmlDocument xmlDoc = new XmlDocument();

        private static bool ScanningFixingInprogress = false;
        private string lastScanTime = string.Empty;

        //members    
        private DateTime _scanOptimizerStartedAt = DateTime.MinValue;
        private DateTime _scanOptimizerCompletedAt = DateTime.MinValue;
        private TimeSpan _scanOptimizerTotalTime = TimeSpan.Zero;

        private DateTime _fixOptimizerStartedAt = DateTime.MinValue;
        private DateTime _fixOptimizerCompletedAt = DateTime.MinValue;
        private TimeSpan _fixOptimizerTotalTime = TimeSpan.Zero;

        /// <summary>
        /// One worker serves both scan and fix; _initScanWorker and _initFixWorker swap its
        /// handlers, and the IsBusy checks keep a scan and a fix from running on it at once.
        /// </summary>
        private BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Reset when a scan starts and set by StopScan; _pauseScanEvent starts signalled and
        /// StopScan sets it too, which releases anything waiting on it.
        /// </summary>
        private ManualResetEvent _stopScanEvent = new ManualResetEvent(false);
        private ManualResetEvent _pauseScanEvent = new ManualResetEvent(true);
        private ManualResetEvent _stopFixEvent = new ManualResetEvent(false);

        public Dictionary<ScanSections, List<global::Optimizer.BrokenItem>> scansectionProblemMap =
            new Dictionary<ScanSections, List<global::Optimizer.BrokenItem>>();

        #endregion

        #region Properties

        public static string lastIssue = string.Empty;

        /// <summary>
        /// These getters read static BaseScanner state, so every OptimizerScanner instance sees the
        /// same statistics and counts.
        /// </summary>
        public ScanStatistics Statistics
        {
            get { return BaseScanner.Statistics; }
        }


        public string LastBrokenObject
        {
            get { return BaseScanner.LastBrokenObject_Common; }
        }


        public string LastScannedObject
        {
            get { return BaseScanner.LastScannedObject_Common; }
        }

        public int ProblemCount
        {
            get { return BaseScanner.TotalProblemCount; }
        }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// Always returns an empty string; the lock only orders the read with the timing getters.
        /// </summary>
        public string LastScannedDriverName
        {
            get
            {
                lock (_methodMutex)
                {
                    return string.Empty;
                }
            }
        }


        /// <summary>
        /// Returns null while IsStarted is true; once OnScanCompleted or OnScanAborted clears
        /// IsStarted, the last scan's result is returned.
        /// </summary>
        public BrokenItems Problems
        {
            get
            {
                if (IsStarted)
                    return null; // return only if the worker is not busy

                return problems;
            }
        }

        /// <summary>
        /// Each timing getter takes _methodMutex. The scan and fix workers hold _workMutex instead,
        /// so these getters can be read while a scan runs.
        /// </summary>
        public DateTime ScanStartedAt
        {
            get
            {
                lock (_methodMutex)
                {
                    return _scanOptimizerStartedAt;
                }
            }
        }

        public DateTime ScanCompletedAt
        {
            get
            {
                lock (_methodMutex)
                {
                    return _scanOptimizerCompletedAt;
                }
            }
        }

        public TimeSpan ScanTotalTime
        {
            get
            {
                lock (_methodMutex)
                {
                    return _scanOptimizerTotalTime;
                }
            }
        }

        //FIX
        public DateTime FixStartedAt
        {
            get
            {
                lock (_methodMutex)
                {
                    return _fixOptimizerStartedAt;
                }
            }
        }

        public DateTime FixCompletedAt
        {
            get
            {
                lock (_methodMutex)
                {
                    return _fixOptimizerCompletedAt;
                }
            }
        }

        public TimeSpan FixTotalTime
        {
            get
            {
                lock (_methodMutex)
                {
                    return _fixOptimizerTotalTime;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Removes both pairs of handlers before adding the scan pair. Removing a handler that is
        /// not attached does nothing, and without the removal, repeated starts would stack handlers
        /// so one RunWorkerAsync ran several DoWork bodies.
        /// </summary>
        private void _initScanWorker()
        {
            _worker.RunWorkerCompleted -= _worker_scanCompleted;
            _worker.DoWork -= _startScan;

            _worker.RunWorkerCompleted -= _worker_fixCompleted;
            _worker.DoWork -= _startfix;

            _worker.RunWorkerCompleted += _worker_scanCompleted;
            _worker.DoWork += _startScan;
        }

        /// <summary>
        /// Mirror of _initScanWorker that leaves only the fix handlers attached.
        /// </summary>
        private void _initFixWorker()
        {
            _worker.RunWorkerCompleted -= _worker_scanCompleted;
            _worker.DoWork -= _startScan;

            _worker.RunWorkerCompleted -= _worker_fixCompleted;
            _worker.DoWork -= _startfix;

            _worker.RunWorkerCompleted += _worker_fixCompleted;
            _worker.DoWork += _startfix;
        }
        #endregion

        #region Methods

        /// <summary>
        /// BackgroundWorker raises RunWorkerCompleted through the synchronisation context captured
        /// by RunWorkerAsync, which for a UI caller is the UI thread. Cancelled is true only if
        /// DoWork set e.Cancel, and only ScanSelectedItems receives e here.
        /// </summary>
        private void _worker_scanCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == false)
            {
                OnScanCompleted(e);
            }
            else
                OnScanAborted(e);
        }

        private void _worker_fixCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == false)
            {
                OnFixCompleted(e);
            }
            else
                OnFixAborted(e);
        }

        /// <summary>
        /// Does nothing while the worker is busy, so a call during a scan is dropped rather than
        /// queued.
        /// </summary>
        public void StartFix()
        {
            if (!_worker.IsBusy)
            {
                _initFixWorker();
                _worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Called on the worker thread, so ScanStarted handlers also run there; clearing the
        /// completed time makes ScanCompletedAt read MinValue while the scan runs.
        /// </summary>
        private void OnScanStarted(EventArgs e)
        {
            _scanOptimizerStartedAt = DateTime.Now;
            _scanOptimizerCompletedAt = DateTime.MinValue;

            _stopScanEvent.Reset();

            var onScanStarted = ScanStarted;

            if (onScanStarted != null)
                onScanStarted(this, e);
        }


        /// <summary>
        /// The total is computed only when a start time exists, and the completed time was set just
        /// above. Example: a scan started at 10:00:00 and aborted at 10:02:30 gives 2 min 30 s.
        /// </summary>
        private void OnScanAborted(EventArgs e)
        {
            _scanOptimizerCompletedAt = DateTime.Now;
            IsStarted = false;
            if (_scanOptimizerStartedAt != DateTime.MinValue && _scanOptimizerCompletedAt != DateTime.MinValue)
            {
                _scanOptimizerTotalTime = _scanOptimizerCompletedAt - _scanOptimizerStartedAt;
            }
            _OptimizerScannerStatus = OptimizerScannerStatus.ScanningStopped;

            var onScanAborted = ScanAborted;
            if (onScanAborted != null)
                onScanAborted(this, e);
        }


        private void OnScanCompleted(EventArgs e)
        {
            _scanOptimizerCompletedAt = DateTime.Now;
            IsStarted = false;
            if (_scanOptimizerStartedAt != DateTime.MinValue && _scanOptimizerCompletedAt != DateTime.MinValue)
            {
                _scanOptimizerTotalTime = _scanOptimizerCompletedAt - _scanOptimizerStartedAt;
            }

            // If StopScan ran during the scan, the status stays ScanningStopped even when the
            // worker ends normally, and no completion line is logged.
            if (_OptimizerScannerStatus != OptimizerScannerStatus.ScanningStopped)
            {
                _OptimizerScannerStatus = OptimizerScannerStatus.ScanningCompleted;
                Log("Optimizer Scan Completed At : " + _scanOptimizerCompletedAt);
            }
            var onScanCompleted = ScanCompleted;
            if (onScanCompleted != null)
                onScanCompleted(this, e);
        }


        /// <summary>
        /// Total fix time is set only when _fixOptimizerStartedAt holds a real time; otherwise
        /// FixTotalTime keeps its earlier value.
        /// </summary>
        private void OnFixAborted(EventArgs e)
        {
            _fixOptimizerCompletedAt = DateTime.Now;
            if (_fixOptimizerStartedAt != DateTime.MinValue && _fixOptimizerCompletedAt != DateTime.MinValue)
            {
                _fixOptimizerTotalTime = _fixOptimizerCompletedAt - _fixOptimizerStartedAt;
            }

            var onFixAborted = FixAborted;
            if (onFixAborted != null)
                onFixAborted(this, e);
        }


        private void OnFixCompleted(EventArgs e)
        {
            _fixOptimizerCompletedAt = DateTime.Now;
            if (_fixOptimizerStartedAt != DateTime.MinValue && _fixOptimizerCompletedAt != DateTime.MinValue)
            {
                _fixOptimizerTotalTime = _fixOptimizerCompletedAt - _fixOptimizerStartedAt;
            }

            var onFixCompleted = FixCompleted;
            if (onFixCompleted != null)
                onFixCompleted(this, e);
        }


        /// <summary>
        /// Holds the result of the last scan and is the input of _startfix; it is reassigned each
        /// time a scan starts.
        /// </summary>
        public BrokenItems problems;

        /// <summary>
        /// Runs on the worker thread while holding _workMutex. Before any scan has assigned
        /// problems there is nothing to fix.
        /// </summary>
        private void _startfix(object sender, DoWorkEventArgs e)
        {
            lock (_workMutex)
            {
                // A scan that found nothing leaves a list with Count 0, which also skips FixError.
                if (problems != null && problems.Count > 0)
                {
                    scannerMain.FixError(problems);
                }
            }
        }

        /// <summary>
        /// The whole scan runs under _workMutex. Any exception is written to the log, so the
        /// worker always reports a normal completion.
        /// </summary>
        private void _startScan(object sender, DoWorkEventArgs e)
        {
            lock (_workMutex)
            {
                try
                {
                    // For example, log_Optimizer_ plus the 17-digit stamp plus .txt in the current
                    // working directory, so each scan writes to its own file.
                    _logFile = Directory.GetCurrentDirectory() + '\\' +
                               string.Format(LOG_FILENAME, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    // Must follow the _logFile assignment, because the Log calls below write to
                    // that path.
                    OnScanStarted(EventArgs.Empty);

                    // Clears the static counters shared by all scanners before this run's results
                    // accumulate.
                    BaseScanner.Reset();

                    _OptimizerScannerStatus = OptimizerScannerStatus.Scannning;
                    Log("Optimizer Scan Started At : " + DateTime.Now);
                    
                    problems = new BrokenItems();

                    // GetSelectedScanAreas reads the sections stored by StartScan. The empty
                    // BrokenItems assigned above stays in place only if this call throws.
                    problems = scannerMain.ScanSelectedItems(GetSelectedScanAreas(), new OptimizerScanner(),e);
                    // Reached only when the scan returned without throwing, so a failed scan
                    // leaves the old logs untouched.
                    _cleanupLogFiles();
                }
                catch (Exception exception)
                {
                    Log(exception);
                }
            }
        }

        /// <summary>
        /// Deletes the oldest file of each log kind by creation time; every error, such as a file
        /// in use, is swallowed.
        /// </summary>
        private void _cleanupLogFiles()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(Directory.GetCurrentDirectory() + "//");
                FileInfo[] logFiles;
                FileInfo[] MainLogFiles;

                logFiles = di.GetFiles("log_Optimizer_2*.*");
                MainLogFiles = di.GetFiles("log_ScannerMain_2*.*");

                Array.Sort(logFiles,
                           delegate(FileInfo f1, FileInfo f2) { return f1.CreationTime.CompareTo(f2.CreationTime); });
                Array.Sort(MainLogFiles,
                           delegate(FileInfo f1, FileInfo f2) { return f1.CreationTime.CompareTo(f2.CreationTime); });


                                    // Deletes at most one file per call. With 6 optimizer logs the
                                    // oldest goes and 5 remain, so the count drops by one per scan
                                    // until it reaches 4.
                                    if (logFiles.Length > 4)
                                        logFiles[0].Delete();

                                    // Main logs keep one more: deletion starts only when there are
                                    // more than 5.
                                    if (MainLogFiles.Length > 5)
                                        MainLogFiles[0].Delete();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// While the worker is busy the call is ignored and the sections argument is not stored, so
        /// the running scan keeps its own areas.
        /// </summary>
        public void StartScan(ScanSections sections)
        {
            if (!_worker.IsBusy)
            {
                this.sections = sections;
                _initScanWorker();
                _worker.RunWorkerAsync();
            }
        }

        public OptimizerScannerStatus OptimizerScannerStatus
        {
            get { return _OptimizerScannerStatus; }
        }

        /// <summary>
        /// Acts only from Scannning; BaseScanner.Pause does the pausing, and this method updates
        /// the status and notifies listeners.
        /// </summary>
        public void PauseScan()
        {
            if (_OptimizerScannerStatus == OptimizerScannerStatus.Scannning)
            {
                Log("Optimizer Scan Pause At : " + DateTime.Now);
                _OptimizerScannerStatus = OptimizerScannerStatus.ScanningPaused;
                BaseScanner.Pause();
                OnScanProgressCallback(new ProgressChangedEventArgs(optimizerProgressValue, _OptimizerScannerStatus));
            }
        }

        private void OnScanProgressCallback(ProgressChangedEventArgs e)
        {
            var onScanProgressCallback = ScanProgressCallback;
            if (onScanProgressCallback != null)
                onScanProgressCallback(this, e);
        }

        /// <summary>
        /// Acts from Scannning or ScanningPaused. Setting _pauseScanEvent as well as _stopScanEvent
        /// releases anything blocked on a pause so it can see the stop.
        /// </summary>
        public void StopScan()
        {
            if ((_OptimizerScannerStatus == OptimizerScannerStatus.Scannning) ||
                (_OptimizerScannerStatus == OptimizerScannerStatus.ScanningPaused) ||
                _OptimizerScannerStatus == OptimizerScannerStatus.Scannning)
            {
                Log("Optimizer Scan Stopped At : " + DateTime.Now);
                _OptimizerScannerStatus = OptimizerScannerStatus.ScanningStopped;
                BaseScanner.CancelAllScannersOperations();
                OnScanProgressCallback(new ProgressChangedEventArgs(optimizerProgressValue, _OptimizerScannerStatus));
                _stopScanEvent.Set();
                _pauseScanEvent.Set();
            }
        }

        /// <summary>
        /// Only logs and changes the status; it does not signal the worker or ScannerMain, and it
        /// moves the status to ScanningStopped rather than to a fix-specific value.
        /// </summary>
        public void StopFix()
        {
            if (_OptimizerScannerStatus == OptimizerScannerStatus.Fixing)
            {
                Log("Fixing Stopped At : " + DateTime.Now);
                _OptimizerScannerStatus = OptimizerScannerStatus.ScanningStopped;
            }
        }

        /// <summary>
        /// Acts only from ScanningPaused and restores Scannning, so a later PauseScan is accepted
        /// again.
        /// </summary>
        public void ResumeScan()
        {
            if (_OptimizerScannerStatus == OptimizerScannerStatus.ScanningPaused)
            {
                Log("Optimizer Scan Resumed At : " + DateTime.Now);
                _OptimizerScannerStatus = OptimizerScannerStatus.Scannning;
                BaseScanner.Resume();
                OnScanProgressCallback(new ProgressChangedEventArgs(optimizerProgressValue, _OptimizerScannerStatus));
            }
        }


        /// <summary>
        /// Only stores the value; nothing is raised until the next pause, resume or stop sends it.
        /// </summary>
        public void SetScanProgress(int progress)
        {
            
                optimizerProgressValue = progress;
            
        }

        /// <summary>
        /// Opens, appends to and closes the current scan's log file on each call, ending every
        /// message with CRLF.
        /// </summary>
        public void Log(string message)
        {
            File.AppendAllText(_logFile, message + "\r\n");
        }

        public void Log(Exception ex)
        {
            Log(ex.ToString());
        }

        #region GetProblemSection

        public void GetProblemSection(string message)
        {
        }

        #endregion

        /// <summary>
        /// Path of settings.xml built from the application's base directory, shared by all
        /// instances.
        /// </summary>
        static string _settingsxml = AppDomain.CurrentDomain.BaseDirectory + @"\settings.xml";

        /// <summary>
        /// Builds a comma list in a fixed order, whatever order the flags were combined in.
        /// Example: sections = Fonts | StartUpItems gives "StartUpItems,Fonts", and with no
        /// matching flag and ScanAreas.JunkFiles false the result is an empty string.
        /// </summary>
        private string GetSelectedScanAreas()
        {
            string selItems = string.Empty;

            if ((sections & ScanSections.ApplicationPaths) == ScanSections.ApplicationPaths)
            {
                if (selItems == "")
                {
                    selItems = "ApplicationPaths";
                }
                else
                {
                    selItems += ",ApplicationPaths";
                }
            }
            if ((sections & ScanSections.StartUpItems) == ScanSections.StartUpItems)
            {
                if (selItems == "")
                {
                    selItems = "StartUpItems";
                }
                else
                {
                    selItems += ",StartUpItems";
                }
            }
            if ((sections & ScanSections.ApplicationSettings) == ScanSections.ApplicationSettings)
            {
                if (selItems == "")
                {
                    selItems = "ApplicationSettings";
                }
                else
                {
                    selItems += ",ApplicationSettings";
                }
            }
            if ((sections & ScanSections.Explorer) == ScanSections.Explorer)
            {
                if (selItems == "")
                {
                    selItems = "Explorer";
                }
                else
                {
                    selItems += ",Explorer";
                }
            }
            if ((sections & ScanSections.FilePathReference) == ScanSections.FilePathReference)
            {
                if (selItems == "")
                {
                    selItems = "FilePathReference";
                }
                else
                {
                    selItems += ",FilePathReference";
                }
            }
            if ((sections & ScanSections.HelpFiles) == ScanSections.HelpFiles)
            {
                if (selItems == "")
                {
                    selItems = "HelpFiles";
                }
                else
                {
                    selItems += ",HelpFiles";
                }
            }
            if ((sections & ScanSections.Fonts) == ScanSections.Fonts)
            {
                if (selItems == "")
                {
                    selItems = "Fonts";
                }
                else
                {
                    selItems += ",Fonts";
                }
            }
            if ((sections & ScanSections.ShellExtensions) == ScanSections.ShellExtensions)
            {
                if (selItems == "")
                {
                    selItems = "ShellExtensions";
                }
                else
                {
                    selItems += ",ShellExtensions";
                }
            }
            if ((sections & ScanSections.UninstallEntries) == ScanSections.UninstallEntries)
            {
                if (selItems == "")
                {
                    selItems = "UninstallEntries";
                }
                else
                {
                    selItems += ",UninstallEntries";
                }
            }
            // JunkFiles follows the static ScanAreas.JunkFiles setting rather than the sections
            // flags, so it is included even when sections is empty.
            if (ScanAreas.JunkFiles)
            {
                if (selItems == "")
                {
                    selItems = "JunkFiles";
                }
                else
                {
                    selItems += ",JunkFiles";
                }
            }
            if ((sections & ScanSections.RecentDocs) == ScanSections.RecentDocs)
            {
                if (selItems == "")
                {
                    selItems = "RecentDocs";
                }
                else
                {
                    selItems += ",RecentDocs";
                }
            }
            if ((sections & ScanSections.Shortcuts) == ScanSections.Shortcuts)
            {
                if (selItems == "")
                {
                    selItems = "Shortcuts";
                }
                else
                {
                    selItems += ",Shortcuts";
                }
            }
            if ((sections & ScanSections.TemporaryFiles) == ScanSections.TemporaryFiles)
            {
                if (selItems == "")
                {
                    selItems = "TemporaryFiles";
                }
                else
                {
                    selItems += ",TemporaryFiles";
                }
            }
            // The ActiveXComObjects flag is written as ActiveXCOM, the same name as the ScanAreas
            // property.
            if ((sections & ScanSections.ActiveXComObjects) == ScanSections.ActiveXComObjects)
            {
                if (selItems == "")
                {
                    selItems = "ActiveXCOM";
                }
                else
                {
                    selItems += ",ActiveXCOM";
                }
            }
            if ((sections & ScanSections.SharedDLLs) == ScanSections.SharedDLLs)
            {
                if (selItems == "")
                {
                    selItems = "SharedDLLs";
                }
                else
                {
                    selItems += ",SharedDLLs";
                }
            }
            return selItems;
        }
        #endregion

        public static bool isFixed = false;

        #region Fix
        /// <summary>
        /// Runs synchronously on the caller's thread with a fresh Fixer, outside the worker and
        /// _workMutex, and changes neither the fix timing fields nor the fix events.
        /// </summary>
        public void Fix(BrokenItems problemsToFix)
        {
            new Fixer().Fix(problemsToFix);
        }
        #endregion
    }
}
