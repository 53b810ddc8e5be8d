/*
 * Runs a device scan through the native DriverAgentAPI on a background thread, turns its XML
 * result into Driver objects grouped by category, and can then download and install the drivers
 * flagged Fix on a second background thread. ScannerStatus is changed under _lock by both the
 * caller's thread and the worker, and scan and fix share one _pause event, so only one of them
 * runs at a time. StartFix works on the DetectedDrivers left by the last scan, and the ignore file
 * written by IgnoreDriver is read again by each later scan. DriverFeedback posts to the server on
 * a pool thread, tagged with the id of the last scan that gave a result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using DriverAgent;

namespace ValleMex.Scanner
{
    /// <summary>
    /// Scans the machine's devices through the native scan library (DriverAgentAPI) and fixes the
    /// drivers marked with Fix. Every event is raised on the worker thread of the scan or the fix;
    /// a FixProgressCallback handler may block that thread (the program does while a popup is open).
    /// </summary>
    public class DriversScanner : IDriversScanner
    {
        // Language of the WebUI files that LanguageDictionary and the default images read
        public static string Selected_language = "en";

        // Base address of the maker's server: package URLs without a host and the driver feedback go there
        public static string ServerAddress = "https://track.example";

        private const string UpdateEventPath = "/drivers/update-event.jsp";

        // Bits of dwcSetScanOptions
        private const int OptionIncludeUnplugged = 1;
        /// <summary>
        /// The bits are ORed in Scan: the constructor defaults give 1 | 2 = 3, and adding
        /// branded-only gives 7.
        /// </summary>
        private const int OptionIncludeSystemDevices = 2;
        private const int OptionBrandedDriversOnly = 4;

        /// <summary>
        /// Guards only ScannerStatus changes and the start and stop checks; counters and
        /// DetectedDrivers are written by the worker without it.
        /// </summary>
        private readonly object _lock = new object();
        // Set while running, reset while paused (scan or fix)
        private readonly ManualResetEvent _pause = new ManualResetEvent(true);
        // The native library keeps a pointer to this delegate during dwcPerformScan
        private readonly ScanCallback _scanCallback;
        /// <summary>
        /// Volatile so the worker sees a flag set by StopScan or StopFix on the caller's thread
        /// without taking the lock.
        /// </summary>
        private volatile bool _stopScan;
        private volatile bool _stopFix;
        /// <summary>
        /// Written by every scan callback and read after dwcPerformScan returns, so it holds the
        /// code of the last callback.
        /// </summary>
        private StatusCode _lastStatusCode;
        /// <summary>
        /// Empty until a scan ends Ok or Stopped; DriverFeedback sends it as Uuid.
        /// </summary>
        private string _scanId = String.Empty;

        public DriversScanner()
        {
            // Built once and kept in a field, so the delegate handed to the native library stays
            // reachable for the object's lifetime instead of being a temporary conversion made at
            // the call.
            _scanCallback = OnScanCallback;
            DetectedDrivers = new Dictionary<DriverCategory, List<Driver>>();
            ScannerStatus = ScannerStatus.Nothing;
            // Created on demand by FixDriver, not here.
            DownloadsFolder = Path.Combine(Path.GetTempPath(), "Drivers");
            DatabaseFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers.db");
            IgnoreListFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ignored_drivers.xml");
            // With these defaults and branded-only off, Scan passes option mask 3.
            IncludeUnplugged = true;
            IncludeSystemDevices = true;
        }

        #region Settings

        public string DownloadsFolder { get; set; }
        /// <summary>
        /// These three are read once at the start of each Scan; a change made during a scan applies
        /// to the next one.
        /// </summary>
        public bool IncludeUnplugged { get; set; }
        public bool IncludeSystemDevices { get; set; }
        public bool IncludeBrandedDriversOnly { get; set; }
        public string LicenseKey { get; set; }
        public bool IsSingleDeviceScan { get; set; }

        // Database file handed to dwcInitialize
        public string DatabaseFile { get; set; }

        // Where the ignore list is kept between runs
        public string IgnoreListFile { get; set; }

        #endregion Settings

        #region State

        /// <summary>
        /// StartScan and StartFix set Scanning or Fixing, the Stop methods set the stopped states
        /// at once, and the worker sets the final state when it ends.
        /// </summary>
        public ScannerStatus ScannerStatus { get; private set; }

        // Empty until a scan gives its result (the pages then show every category empty); from
        // then on every category has its key, as the pages index it by the category's number.
        public Dictionary<DriverCategory, List<Driver>> DetectedDrivers { get; private set; }
        public String LastScannedDriverName { get; private set; }
        /// <summary>
        /// Counts only devices that are not ignored and not UpToDate, so it can be lower than the
        /// number of listed drivers that need work.
        /// </summary>
        public Int32 ProblemCount { get; private set; }
        /// <summary>
        /// Counts every device in the scan result, ignored ones included.
        /// </summary>
        public Int32 ScannedItemsCount { get; private set; }
        public DateTime ScanStartedAt { get; private set; }
        public DateTime ScanCompletedAt { get; private set; }
        /// <summary>
        /// While a scan runs, ScanCompletedAt still holds the previous end time (or MinValue), so
        /// the difference is negative until the scan finishes.
        /// </summary>
        public TimeSpan ScanTotalTime { get { return ScanCompletedAt - ScanStartedAt; } }
        public String LastFixedDriver { get; private set; }
        /// <summary>
        /// Never reset by Fix, so it adds up over every fix run of this instance.
        /// </summary>
        public Int32 FixedDriversCount { get; private set; }
        public DateTime FixStartedAt { get; private set; }
        public DateTime FixCompletedAt { get; private set; }
        /// <summary>
        /// Negative during a fix for the same reason as ScanTotalTime.
        /// </summary>
        public TimeSpan FixTotalTime { get { return FixCompletedAt - FixStartedAt; } }

        public String DefaultSystemImage
        {
            // Recomputed on each read, so a later change to Selected_language shows on the next
            // get.
            get { return Driver.DefaultDriverImage(DriverCategory.SY_System, Selected_language); }
        }

        public string SystemImagePath
        {
            get { return DefaultSystemImage; }
        }

        // The landing image of the first detected driver that has one
        public string LandingPageImagePath
        {
            get
            {
                // Returns an empty string before any scan, or when no listed driver has a landing
                // image.
                foreach (List<Driver> drivers in DetectedDrivers.Values)
                    foreach (Driver driver in drivers)
                        if (!String.IsNullOrEmpty(driver.LandingImagePath))
                            return driver.LandingImagePath;
                return String.Empty;
            }
        }

        #endregion State

        #region Events

        public event EventHandler<EventArgs> ScanStarted;
        public event EventHandler<EventArgs> ScanCompleted;
        /// <summary>
        /// Raised for a scan stopped by the user as well as for one that failed; ScanCompleted only
        /// when the last status code was Ok.
        /// </summary>
        public event EventHandler<EventArgs> ScanAborted;
        public event EventHandler<ProgressChangedEventArgs> ScanProgressCallback;
        public event EventHandler<EventArgs> FixStarted;
        public event EventHandler<EventArgs> FixCompleted;
        public event EventHandler<EventArgs> FixAborted;
        /// <summary>
        /// Raised once for each installed driver whose instructions contain a Special "Reboot", on
        /// the fix thread, before the next driver starts.
        /// </summary>
        public event EventHandler<DriverEventArgs> RebootRequested;
        /// <summary>
        /// The UserState is the Driver; the percentage is its download progress, and a call with
        /// 100 while FixState is Downloaded_Installing marks the point before install.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> FixProgressCallback;

        // The name the System Scan page uses for FixProgressCallback
        public event EventHandler<ProgressChangedEventArgs> FixingProgressCallback
        {
            // Both names share one invocation list, so a handler added under either name is
            // removed under either.
            add { FixProgressCallback += value; }
            remove { FixProgressCallback -= value; }
        }

        /// <summary>
        /// The event's delegate is passed in as a value, so a handler removed on another thread
        /// between the null check and the call cannot turn it null in between.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null)
                handler(this, e);
        }

        #endregion Events

        #region Scan

        public void StartScan()
        {
            // Check and change happen under the lock, so two quick calls start only one thread; a
            // call while busy returns without notice.
            lock (_lock)
            {
                if (IsBusy())
                    return;
                _stopScan = false;
                // Clears any pause left reset by an earlier run; without it the new scan would
                // block at its first callback.
                _pause.Set();
                ScannerStatus = ScannerStatus.Scannning;
            }
            // Background thread, so an unfinished scan does not keep the process alive at exit.
            new Thread(Scan) { IsBackground = true, Name = "DriversScanner.Scan" }.Start();
        }

        public void StopScan()
        {
            lock (_lock)
            {
                if (ScannerStatus != ScannerStatus.Scannning && ScannerStatus != ScannerStatus.ScanningPaused)
                    return;
                _stopScan = true;
                ScannerStatus = ScannerStatus.ScanningStopped;
                // Releases a paused worker so it can reach the stop flag; without it a paused scan
                // would wait forever.
                _pause.Set();
            }
        }

        // Pauses the scan or the fix that runs
        public void PauseScan()
        {
            // While scanning, the status becomes ScanningPaused; while fixing, the status stays
            // Fixing and only the event is reset. In any other state, including an already paused
            // scan, nothing changes.
            lock (_lock)
            {
                if (ScannerStatus == ScannerStatus.Scannning)
                    ScannerStatus = ScannerStatus.ScanningPaused;
                else if (ScannerStatus != ScannerStatus.Fixing)
                    return;
                _pause.Reset();
            }
        }

        /// <summary>
        /// Sets the event in any state, but restores Scanning only from ScanningPaused; a paused
        /// fix goes on with its status still Fixing.
        /// </summary>
        public void ResumeScan()
        {
            lock (_lock)
            {
                if (ScannerStatus == ScannerStatus.ScanningPaused)
                    ScannerStatus = ScannerStatus.Scannning;
                _pause.Set();
            }
        }

        private bool IsBusy()
        {
            // The stopped and completed states do not count as busy, so a new start is accepted as
            // soon as Stop returns.
            return ScannerStatus == ScannerStatus.Scannning || ScannerStatus == ScannerStatus.ScanningPaused ||
                   ScannerStatus == ScannerStatus.Fixing;
        }

        private void Scan()
        {
            ScanStartedAt = DateTime.Now;
            ProblemCount = 0;
            ScannedItemsCount = 0;
            LastScannedDriverName = String.Empty;
            // Replaced with an empty dictionary before ScanStarted, so handlers see no drivers
            // while the scan runs, and it stays empty if the scan fails.
            DetectedDrivers = new Dictionary<DriverCategory, List<Driver>>();
            Raise(ScanStarted, EventArgs.Empty);

            // Starts as Error, so a scan whose library call throws before any callback ends as
            // aborted.
            _lastStatusCode = StatusCode.Error;
            try
            {
                DriverAgentAPI.dwcSetScanOptions((IncludeUnplugged ? OptionIncludeUnplugged : 0) |
                                                 (IncludeSystemDevices ? OptionIncludeSystemDevices : 0) |
                                                 (IncludeBrandedDriversOnly ? OptionBrandedDriversOnly : 0));
                DriverAgentAPI.dwcInitialize(DatabaseFile);
                // Blocks until the library's last callback; progress, pause and stop all happen
                // inside OnScanCallback during this call.
                DriverAgentAPI.dwcPerformScan(_scanCallback);

                // A stopped scan still gives the devices scanned until then
                if (_lastStatusCode == StatusCode.Ok || _lastStatusCode == StatusCode.Stopped)
                {
                    // The id buffer holds 64 characters, and that capacity is passed to
                    // dwcGetScanID.
                    StringBuilder scanId = new StringBuilder(64);
                    DriverAgentAPI.dwcGetScanID(scanId, scanId.Capacity);
                    _scanId = scanId.ToString();
                    // The ignore list is read again for each scan, so drivers ignored since the
                    // last scan drop out now.
                    DetectedDrivers = ParseScanResult(ReadScanResult(), LoadIgnoreList());
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("DriversScanner.Scan: " + e);
                // Malformed XML, a non-numeric instruction action or an unreadable ignore file
                // also end here; the scan is then reported as aborted with DetectedDrivers empty.
                _lastStatusCode = StatusCode.Error;
            }

            ScanCompletedAt = DateTime.Now;
            lock (_lock)
            {
                // Only Ok counts as completed; Stopped, Error and any other code give
                // ScanningStopped, even when a stopped scan's partial result was parsed above.
                ScannerStatus = _lastStatusCode == StatusCode.Ok ? ScannerStatus.ScanningCompleted : ScannerStatus.ScanningStopped;
            }
            Raise(_lastStatusCode == StatusCode.Ok ? ScanCompleted : ScanAborted, EventArgs.Empty);
        }

        // Called by dwcPerformScan on this thread: DrvChk with the progress of each device, then
        // once more with the result code. Blocks while paused; 1 asks the library to stop.
        private byte OnScanCallback(byte percentage, StatusCode status)
        {
            // The last callback brings the result code, so the value left after dwcPerformScan
            // returns decides Scan's outcome.
            _lastStatusCode = status;
            if (status == StatusCode.DrvChk)
                Raise(ScanProgressCallback, new ProgressChangedEventArgs(percentage, null));
            // Waiting here holds the library's scan until ResumeScan or StopScan sets the event.
            _pause.WaitOne();
            return (byte) (_stopScan ? 1 : 0);
        }

        private static string ReadScanResult()
        {
            // Starts with 65536 characters; if the call reports a length at or above capacity, the
            // value is taken as the full length and the call is repeated with length + 1, for
            // example 70001 for a reported 70000.
            StringBuilder buffer = new StringBuilder(1 << 16);
            int length = DriverAgentAPI.dwcGetScanXML(buffer, buffer.Capacity);
            if (length >= buffer.Capacity)
            {
                buffer = new StringBuilder(length + 1);
                DriverAgentAPI.dwcGetScanXML(buffer, buffer.Capacity);
            }
            return buffer.ToString();
        }

        private static Dictionary<DriverCategory, List<Driver>> EmptyCategories()
        {
            Dictionary<DriverCategory, List<Driver>> categories = new Dictionary<DriverCategory, List<Driver>>();
            // Enum.GetValues lists a value once for each name, so the ContainsKey check keeps
            // aliased names from adding the same key twice.
            foreach (DriverCategory category in Enum.GetValues(typeof(DriverCategory)))
                if (!categories.ContainsKey(category))
                    categories.Add(category, new List<Driver>());
            return categories;
        }

        // Reads the scan result (format at the top of stubs/dwc/dwc.c) into drivers by category.
        // The best-ranked match (DriverMatch order) is the one offered; a device without a bound
        // driver is Missing, one whose driver version is below the offered one OutOfDate.
        private Dictionary<DriverCategory, List<Driver>> ParseScanResult(string result, List<WhiteListDriver> ignoreList)
        {
            Dictionary<DriverCategory, List<Driver>> categories = EmptyCategories();
            XmlDocument document = new XmlDocument();
            // Throws XmlException on malformed input; Scan catches it and reports the scan as
            // aborted.
            document.LoadXml(result);

            foreach (XmlElement device in document.SelectNodes("/scan/device"))
            {
                Driver driver = new Driver();
                driver.Name = device.GetAttribute("name");
                driver.WindowsHardwareIdentifier = device.GetAttribute("id");
                // A code with no matching enum name gives Unknown, which still has its list from
                // EmptyCategories.
                driver.Category = CategoryFromCode(device.GetAttribute("category"));
                driver.ImagePath = Driver.DefaultDriverImage(driver.Category, Selected_language);
                // A missing or malformed date becomes DateTime.MinValue, and the ignore-list key
                // is built from the formatted value.
                driver.InstallDate = ParseDate(device.GetAttribute("date"));
                // Only an explicit "0" marks the device unplugged; a missing attribute counts as
                // present.
                driver.Unplugged = device.GetAttribute("present") == "0";
                driver.IsDetectedUSBDevice = driver.WindowsHardwareIdentifier.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase);
                driver.OSId = Environment.OSVersion.Version.ToString();
                driver.OSString = Environment.OSVersion.VersionString;
                // A new id for each device on each scan, so feedback for the same device from two
                // scans carries different ids.
                driver.UpdateEventId = Guid.NewGuid().ToString();
                // GetAttribute returns an empty string for a missing attribute, so an absent
                // driver attribute also counts as no driver.
                bool hasDriver = device.GetAttribute("driver") != String.Empty;

                List<DriverMatch> matches = new List<DriverMatch>();
                Dictionary<string, XmlElement> matchElements = new Dictionary<string, XmlElement>();
                foreach (XmlElement match in device.SelectNodes("match"))
                {
                    matches.Add(new DriverMatch(match.GetAttribute("date"), match.GetAttribute("version"),
                        match.GetAttribute("promoted") == "1", match.GetAttribute("repack") == "1", match.GetAttribute("aid")));
                    // Matches sharing an aid all stay in the list, but this dictionary keeps only
                    // the last element with that aid, and ApplyMatch reads that one.
                    matchElements[match.GetAttribute("aid")] = match;
                }
                matches.Sort();

                // Applied before the states are chosen, so a device without a bound driver still
                // gets the offered package details.
                if (matches.Count > 0)
                    ApplyMatch(driver, matchElements[matches[0].Aid]);

                // A device without a driver is Missing even when a match exists. With a driver,
                // best match 10.0 and installed 9.5 give OutOfDate; an equal or lower offered
                // version, or no match, gives UpToDate.
                if (!hasDriver)
                    driver.ScanState = DriverScanState.Missing;
                else if (matches.Count > 0 && CompareVersions(matches[0].Version, device.GetAttribute("version")) > 0)
                    driver.ScanState = DriverScanState.OutOfDate;
                else
                    driver.ScanState = DriverScanState.UpToDate;

                // No match with a driver gives NotNeeded, no match without one gives NoMatchFound,
                // and an UpToDate device with a match gives NotNeeded; Missing or OutOfDate
                // devices with a match keep the FixState a new Driver starts with.
                if (matches.Count == 0)
                    driver.FixState = hasDriver ? DriverFixState.NotNeeded : DriverFixState.NoMatchFound;
                else if (driver.ScanState == DriverScanState.UpToDate)
                    driver.FixState = DriverFixState.NotNeeded;

                // Counted before the ignore check, so ignored devices are scanned items but
                // neither problems nor listed.
                ScannedItemsCount++;
                LastScannedDriverName = driver.Name;
                if (IsIgnored(driver, ignoreList))
                    continue;
                if (driver.ScanState != DriverScanState.UpToDate)
                    ProblemCount++;
                // The key always exists: CategoryFromCode returns an enum value and
                // EmptyCategories added a list for every value.
                categories[driver.Category].Add(driver);
            }

            // Uses Driver's own ordering within each category.
            foreach (List<Driver> drivers in categories.Values)
                drivers.Sort();
            return categories;
        }

        private static void ApplyMatch(Driver driver, XmlElement match)
        {
            string url = match.GetAttribute("url");
            // A URL without a host is on the maker's server
            if (url != String.Empty && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                url = ServerAddress.TrimEnd('/') + "/" + url.TrimStart('/');

            // The match name replaces the device name only when the match gives one.
            if (match.GetAttribute("name") != String.Empty)
                driver.Name = match.GetAttribute("name");
            driver.NewDriverVersion = match.GetAttribute("version");
            driver.NewDriverDate = ParseDate(match.GetAttribute("date"));
            driver.NewDriverPublicId = match.GetAttribute("aid");
            driver.FileType = ParseFileType(match.GetAttribute("type"));
            // Web packages get only the website URL and are skipped by Fix; every other type gets
            // the file URL that FixDriver downloads.
            if (driver.FileType == DriverFileType.Web)
            {
                driver.UseNewDriverWebsiteUrl = true;
                driver.NewDriverWebsiteUrl = url;
            }
            else
            {
                driver.NewDriverFileUrl = url;
            }

            foreach (XmlElement step in match.SelectNodes("instruction"))
            {
                // Instructions are numbered from 1 in document order.
                DriverInstructions instruction = new DriverInstructions(driver.Instructions.Count + 1);
                // A missing or non-numeric action throws here, which ends the whole parse in
                // Scan's catch.
                instruction.Action = (DriverInstructions.ActionEnum) Int32.Parse(step.GetAttribute("action"));
                instruction.Command = step.GetAttribute("command");
                instruction.Param = step.GetAttribute("param");
                driver.Instructions.Add(instruction);
                // Both Special commands are compared case-sensitively; other Special commands set
                // nothing here and are not run by Install.
                if (instruction.Action == DriverInstructions.ActionEnum.Special && instruction.Command == "Reboot")
                    driver.Reboot = true;
                if (instruction.Action == DriverInstructions.ActionEnum.Special && instruction.Command == "DesktopShortcut")
                    driver.DesktopShortcutName = instruction.Param;
            }
        }

        private static DriverCategory CategoryFromCode(string code)
        {
            // The code matches a name prefix up to the underscore, so "SY" gives SY_System; with
            // no match the result is Unknown.
            foreach (string name in Enum.GetNames(typeof(DriverCategory)))
                if (name.StartsWith(code + "_", StringComparison.Ordinal))
                    return (DriverCategory) Enum.Parse(typeof(DriverCategory), name);
            return DriverCategory.Unknown;
        }

        private static DriverFileType ParseFileType(string type)
        {
            // Case-insensitive, so "zip" and "ZIP" both give Zip; an unknown or empty type gives
            // Unknown, which Install rejects.
            foreach (DriverFileType fileType in Enum.GetValues(typeof(DriverFileType)))
                if (String.Equals(fileType.ToString(), type, StringComparison.OrdinalIgnoreCase))
                    return fileType;
            return DriverFileType.Unknown;
        }

        private static DateTime ParseDate(string date)
        {
            DateTime parsed;
            // Only four-digit years with two-digit months and days parse; anything else gives
            // DateTime.MinValue.
            return DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out parsed) ? parsed : DateTime.MinValue;
        }

        // Compares versions part by part as numbers ("10.0" is above "9.5"); missing parts count as 0
        private static int CompareVersions(string version, string other)
        {
            // Example: "10.0" against "9.5" compares 10 with 9 and returns a positive value. "1.2"
            // equals "1.2.0", and a non-numeric part counts as 0, as TryParse leaves 0 on failure,
            // so "1.a" equals "1.0".
            string[] parts = version.Split('.');
            string[] otherParts = other.Split('.');
            for (int i = 0; i < Math.Max(parts.Length, otherParts.Length); i++)
            {
                int part = 0, otherPart = 0;
                if (i < parts.Length)
                    Int32.TryParse(parts[i], out part);
                if (i < otherParts.Length)
                    Int32.TryParse(otherParts[i], out otherPart);
                if (part != otherPart)
                    return part.CompareTo(otherPart);
            }
            return 0;
        }

        #endregion Scan

        #region Ignore list

        // Keeps the driver out of later scans for as long as the same driver is installed and the
        // same new driver is offered
        public void IgnoreDriver(Driver driver)
        {
            // The driver stays in DetectedDrivers with Ignore set; it leaves the lists only at the
            // next scan.
            driver.Ignore = true;
            List<WhiteListDriver> ignoreList = LoadIgnoreList();
            if (!IsIgnored(driver, ignoreList))
                ignoreList.Add(ToWhiteListDriver(driver));
            // Rewrites the whole file with the loaded list plus the new entry; an entry already
            // present is not added twice.
            using (StreamWriter writer = new StreamWriter(IgnoreListFile))
                new XmlSerializer(typeof(List<WhiteListDriver>)).Serialize(writer, ignoreList);
        }

        private List<WhiteListDriver> LoadIgnoreList()
        {
            // A missing file means nothing is ignored; a malformed file makes the deserializer
            // throw, which aborts a scan or propagates from IgnoreDriver.
            if (!File.Exists(IgnoreListFile))
                return new List<WhiteListDriver>();
            using (StreamReader reader = new StreamReader(IgnoreListFile))
                return (List<WhiteListDriver>) new XmlSerializer(typeof(List<WhiteListDriver>)).Deserialize(reader);
        }

        private static WhiteListDriver ToWhiteListDriver(Driver driver)
        {
            return new WhiteListDriver(driver.WindowsHardwareIdentifier, driver.InstallDate.ToString("yyyy-MM-dd"),
                driver.NewDriverDate.ToString("yyyy-MM-dd"));
        }

        private static bool IsIgnored(Driver driver, List<WhiteListDriver> ignoreList)
        {
            // The key is hardware id, installed date and offered date as formatted strings, so a
            // new installed driver or a newer offer makes the device show again.
            WhiteListDriver entry = ToWhiteListDriver(driver);
            return ignoreList.Exists(ignored => ignored.WinId == entry.WinId && ignored.InstallDate == entry.InstallDate &&
                                                ignored.NewDriverDate == entry.NewDriverDate);
        }

        #endregion Ignore list

        #region Fix

        public void StartFix()
        {
            lock (_lock)
            {
                // Same guard as StartScan: a fix cannot start while a scan or another fix runs.
                if (IsBusy())
                    return;
                _stopFix = false;
                _pause.Set();
                ScannerStatus = ScannerStatus.Fixing;
            }
            // Works on the DetectedDrivers of the last scan; the thread is a background one like
            // the scan's.
            new Thread(Fix) { IsBackground = true, Name = "DriversScanner.Fix" }.Start();
        }

        public void StopFix()
        {
            lock (_lock)
            {
                if (ScannerStatus != ScannerStatus.Fixing)
                    return;
                _stopFix = true;
                ScannerStatus = ScannerStatus.FixingStopped;
                _pause.Set();
            }
        }

        private void Fix()
        {
            FixStartedAt = DateTime.Now;
            Raise(FixStarted, EventArgs.Empty);
            bool failed = false;

            // Walks every category in the dictionary's order; nothing else blocks between drivers,
            // as pausing takes effect only inside Download.
            foreach (List<Driver> drivers in DetectedDrivers.Values)
            {
                foreach (Driver driver in drivers)
                {
                    // A web driver is left to the program, which opens its page
                    if (_stopFix || !driver.Fix || driver.FileType == DriverFileType.Web || driver.UseNewDriverWebsiteUrl)
                        continue;
                    try
                    {
                        FixDriver(driver);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("DriversScanner.Fix: " + e);
                        // One driver's failure is recorded on that driver and the loop goes on
                        // with the next.
                        driver.FixState = DriverFixState.FailedUpdate;
                        driver.FixStateFailedUpdateReason = e.Message;
                        failed = true;
                    }
                    // A driver cut off by a stop goes back to Unknown unless it was already
                    // installed.
                    if (_stopFix && driver.FixState != DriverFixState.Updated)
                        driver.FixState = DriverFixState.Unknown;
                    // Cleared so a later StartFix does not handle this driver again, whether it
                    // succeeded or failed.
                    driver.Fix = false;
                }
            }

            FixCompletedAt = DateTime.Now;
            lock (_lock)
            {
                // After a stop the status stays FixingStopped, as set by StopFix.
                if (!_stopFix)
                    ScannerStatus = failed ? ScannerStatus.FixingCompletedWithErrors : ScannerStatus.FixingCompleted;
            }
            Raise(_stopFix ? FixAborted : FixCompleted, EventArgs.Empty);
        }

        private void FixDriver(Driver driver)
        {
            Directory.CreateDirectory(DownloadsFolder);
            // Takes the file name from the URL path, so ".../files/x.zip?a=1" gives "x.zip"; an
            // empty or relative URL makes new Uri throw, which Fix records as FailedUpdate.
            driver.FileName = Path.GetFileName(new Uri(driver.NewDriverFileUrl).LocalPath);
            driver.DriverDownloadPath = DownloadsFolder;
            driver.DriverDownloadPathAndFilename = Path.Combine(DownloadsFolder, driver.FileName);
            driver.FixState = DriverFixState.NeedsUpdate_Downloading;

            // False means stopped; the streams were already closed by Download, so the partial
            // file can be deleted here.
            if (!Download(driver))
            {
                File.Delete(driver.DriverDownloadPathAndFilename);
                return;
            }

            // The program asks here whether to install now, blocking in its handler until answered
            driver.FixState = DriverFixState.Downloaded_Installing;
            // A handler that calls StopFix while answering makes the check below skip the install.
            Raise(FixProgressCallback, new ProgressChangedEventArgs(100, driver));
            if (_stopFix)
                return;

            // A failing install throws out of FixDriver, so none of the success fields below are
            // set.
            Install(driver);
            driver.FixState = DriverFixState.Updated;
            driver.Updated = true;
            driver.ScanState = DriverScanState.UpToDate;
            driver.InstallDate = driver.NewDriverDate;
            FixedDriversCount++;
            LastFixedDriver = driver.Name;
            // Raised after the counters are updated, so handlers see this driver counted as fixed.
            if (driver.Reboot)
                Raise(RebootRequested, new DriverEventArgs { EventDriver = driver });
        }

        // Downloads the package with progress; false when the fix was stopped meanwhile
        private bool Download(Driver driver)
        {
            // HTTP and network errors throw from GetResponse and reach Fix as a failed update.
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(driver.NewDriverFileUrl);
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(driver.DriverDownloadPathAndFilename))
            {
                // ContentLength is -1 when the server does not send it; progress then stays 0 and
                // the estimate empty.
                long total = response.ContentLength;
                long done = 0;
                int read, lastPercentage = -1;
                byte[] buffer = new byte[64 * 1024];
                Stopwatch watch = Stopwatch.StartNew();

                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A pause waits between chunks with the connection still open.
                    _pause.WaitOne();
                    if (_stopFix)
                        return false;
                    output.Write(buffer, 0, read);
                    done += read;

                    // Example: 512 KB after 2 s is 262144 B/s, shown as "256.0 KB/s"; with 1 MB
                    // total the remaining 524288 bytes give "00:00:02". The 0.001 floor avoids
                    // dividing by zero in the first instant.
                    double bytesPerSecond = done / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                    driver.DownloadTransferRate = String.Format("{0:0.0} KB/s", bytesPerSecond / 1024);
                    driver.DownloadEstimate = total > 0 ? TimeSpan.FromSeconds((total - done) / bytesPerSecond).ToString(@"hh\:mm\:ss") : String.Empty;
                    // Computed in long arithmetic, so large files do not overflow before the
                    // division.
                    int percentage = total > 0 ? (int) (done * 100 / total) : 0;
                    // Raised only when the whole percentage changes, so a download gives at most
                    // 101 events, and just one when the length is unknown.
                    if (percentage != lastPercentage)
                    {
                        lastPercentage = percentage;
                        Raise(FixProgressCallback, new ProgressChangedEventArgs(percentage, driver));
                    }
                }
            }
            // Catches a stop that arrived after the last chunk was read.
            return !_stopFix;
        }

        // A zip is unpacked to a folder of its name beside it, an exe is run; then the command
        // instructions run in that folder.
        private void Install(Driver driver)
        {
            // The exe case runs with DownloadsFolder as its working folder, and so do its command
            // instructions.
            string folder = DownloadsFolder;
            switch (driver.FileType)
            {
                case DriverFileType.Zip:
                    // For "x.zip" the folder is DownloadsFolder\x; an existing folder is deleted
                    // first, since ExtractToDirectory throws when a file it would write already
                    // exists.
                    folder = Path.Combine(DownloadsFolder, Path.GetFileNameWithoutExtension(driver.FileName));
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                    ZipFile.ExtractToDirectory(driver.DriverDownloadPathAndFilename, folder);
                    break;
                case DriverFileType.Exe:
                    RunCommand(driver.DriverDownloadPathAndFilename, String.Empty, folder);
                    break;
                default:
                    // Any type other than Zip or Exe fails the driver through Fix's catch.
                    throw new FileIOException("Can't install a package of type " + driver.FileType);
            }

            // Only Command instructions run, in their stored order, after the package; Special
            // instructions are not run here.
            foreach (DriverInstructions instruction in driver.Instructions)
                if (instruction.Action == DriverInstructions.ActionEnum.Command)
                    RunCommand(instruction.Command, instruction.Param, folder);
        }

        private static void RunCommand(string command, string arguments, string folder)
        {
            // With UseShellExecute off, the command must name an executable file rather than a
            // document or URL.
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { WorkingDirectory = folder, UseShellExecute = false }))
            {
                // Blocks the fix thread until the process ends; a pause or stop does not interrupt
                // it.
                process.WaitForExit();
                // A non-zero exit throws, so the driver becomes FailedUpdate with this message and
                // later instructions are not run.
                if (process.ExitCode != 0)
                    throw new APIException(command + " ended with " + process.ExitCode);
            }
        }

        #endregion Fix

        #region Feedback

        // Sends an UpdateEvent for the driver to the maker's server, on a pool thread
        public void DriverFeedback(Driver driver, DriverFeedbackType feedbackType, string comment)
        {
            // _scanId comes from the last scan that gave a result, so it is empty before any scan.
            UpdateEvent updateEvent = new UpdateEvent
            {
                UpdateEventId = driver.UpdateEventId,
                Uuid = _scanId,
                Windows = driver.OSString ?? String.Empty,
                WinId = driver.WindowsHardwareIdentifier,
                WinIdDesc = driver.Name,
                InstalledDrDate = driver.InstallDate.ToString("yyyy-MM-dd"),
                NewDrDate = driver.NewDriverDate.ToString("yyyy-MM-dd"),
                NewVer = driver.NewDriverVersion,
                NewDrId = driver.NewDriverPublicId
            };
            // The three update-result types are sent as Update and every other type as
            // UserFeedback.
            bool isUpdateResult = feedbackType == DriverFeedbackType.UpdateWorked || feedbackType == DriverFeedbackType.UpdateFailed ||
                                  feedbackType == DriverFeedbackType.UpdateUnknown;
            updateEvent.Feedback.Add(new EventFeedback
            {
                ValueType = isUpdateResult ? EventFeedbackValueType.Update : EventFeedbackValueType.UserFeedback,
                Value = feedbackType,
                UserComments = comment ?? String.Empty
            });
            // Returns at once; the object is captured by the lambda and the caller never learns
            // whether the post succeeded.
            ThreadPool.QueueUserWorkItem(state => SendUpdateEvent(updateEvent));
        }

        private static void SendUpdateEvent(UpdateEvent updateEvent)
        {
            try
            {
                // Reads ServerAddress when sending, so a change made after DriverFeedback still
                // affects queued events.
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(ServerAddress.TrimEnd('/') + UpdateEventPath);
                request.Method = "POST";
                request.ContentType = "text/xml";
                using (Stream body = request.GetRequestStream())
                    new XmlSerializer(typeof(UpdateEvent)).Serialize(body, updateEvent);
                // The response body is not read; only a failure matters, and that is written to
                // the trace without retry.
                request.GetResponse().Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("DriversScanner.SendUpdateEvent: " + e);
            }
        }

        // The scanner's own server addresses, for the program's /DumpConstants
        public static List<string> DumpTrackers()
        {
            // Built from the current ServerAddress, so it shows the address feedback would be
            // posted to now.
            return new List<string> { ServerAddress.TrimEnd('/') + UpdateEventPath };
        }

        #endregion Feedback
    }
}
