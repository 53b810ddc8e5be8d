/*
 * Drives the home page of a driver-scanning UI. It pushes JSON snapshots of scanner and license
 * state into models of an embedded web page, and it turns page button and driver clicks into
 * presenter, scanner and update calls. InitPage must run first: it stores the view, scanner,
 * license and presenter in static fields that every other member reads, and it subscribes to scan,
 * fix and license events. Those events, Load and ChangeState each rebuild the same four sections
 * in turn: system info, driver categories, scan summary and progress. Each section is serialized
 * with Json.NET and sent through InvokeObjectMethodOnIFrameDomain. The last progress percentage,
 * the previous scanner status and the last clicked driver are shared static state that shapes what
 * later refreshes show.
 */
using ValleMex.MVP;
using ValleMex.Scanner;
using ValleMex.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using ValleMex.UI.Popups;
using ValleMex.Utils;
using System.Windows.Forms;
using ValleMex.Language;
using ValleMex.UserSettings;
using Newtonsoft.Json;

namespace ValleMex.UI.Pages
{
    public class Home
    {
        /// <summary>
        /// Every call to InvokeObjectMethodOnIFrameDomain passes this domain, one of the model
        /// names and one of the method names below, plus a JSON string or an empty one. Renaming a
        /// constant changes the target named in the page.
        /// </summary>
        private const string Domain = "Home";
        private const string SystemInfoModel = "SystemInfoModel";
        private const string ProgressModel = "ProgressModel";
        private const string DriversCategoryModel = "DriversCategoryModel";
        private const string ScanSummaryModel = "ScanSummaryModel";
        private const string SetMethod = "set";
        private const string DriverSelectMethod = "selectDriver";
        private const string StopProgressBar = "stopProgressBar";
        private const string StartProgressBar = "startProgressBar";
        /// <summary>
        /// Read once when the type is initialized. Static field initializers run in textual order,
        /// so this line must stay above DriversCategories, whose translations read it. Later
        /// language changes do not reach either field.
        /// </summary>
        public static string LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();
        private static IMainView _view;
        private static DriversScanner _scanner;
        private static License _license;
        private static Presenter _presenter;
        /// <summary>
        /// Last real scan percentage. Load, ChangeState and the license callback resend it because
        /// they have no progress value of their own.
        /// </summary>
        private static int _lastProgressValue = 0;

        /// <summary>
        /// Translated display names per category, built once at type initialization. PrintQueues
        /// shares the Printers label. A category missing here falls back to its enum name in the
        /// list builders.
        /// </summary>
        private static readonly Dictionary<DriverCategory, string> DriversCategories = new Dictionary<DriverCategory, string>()
        {
            {DriverCategory.BiometricDevices, translate.getLangString("Biometric Devices",LanguageCode)},
            {DriverCategory.BluetoothDevices, translate.getLangString("Bluetooth Devices",LanguageCode)},
            {DriverCategory.DvdCdDrive, translate.getLangString("DVD/CD-ROM Drives",LanguageCode)},
            {DriverCategory.DisplayAdapters, translate.getLangString("Display Adapters",LanguageCode)},
            {DriverCategory.DiskDrives, translate.getLangString("Disk Drives",LanguageCode)},
            {DriverCategory.FloppyDrive, translate.getLangString("Floppy Drive",LanguageCode)},
            {DriverCategory.FirewireDevices, translate.getLangString("Firewire Devices",LanguageCode)},
            {DriverCategory.HardDiskControllers, translate.getLangString("Hard Disk Controllers",LanguageCode)},
            {DriverCategory.HumanInterfaceDevices, translate.getLangString("Human Interface Devices",LanguageCode)},
            {DriverCategory.ImagingDevices, translate.getLangString("Imaging Devices",LanguageCode)},
            {DriverCategory.InfraredDevices, translate.getLangString("Infrared Devices",LanguageCode)},
            {DriverCategory.Keyboards, translate.getLangString("Keyboards",LanguageCode)},
            {DriverCategory.Modems, translate.getLangString("Modems",LanguageCode)},
            {DriverCategory.MultifunctionPcmcia, translate.getLangString("Multifunction PCMCIA",LanguageCode)},
            {DriverCategory.MiceAndOtherPointingDevices, translate.getLangString("Mice and other pointing devices",LanguageCode)},
            {DriverCategory.MemoryTechnologyDrivers, translate.getLangString("Memory Technology Drivers",LanguageCode)},
            {DriverCategory.NetworkAdapters, translate.getLangString("Network Adapters",LanguageCode)},
            {DriverCategory.PcmciaDevices, translate.getLangString("PCMCIA Devices",LanguageCode)},
            {DriverCategory.PortsComLpt, translate.getLangString("Ports (COM &amp; LPT)",LanguageCode)},
            {DriverCategory.Printers, translate.getLangString("Printers",LanguageCode)},
            {DriverCategory.SdHostAdapters, translate.getLangString("SD Host Adapters",LanguageCode)},
            {DriverCategory.SoundVideoAndGameControllers, translate.getLangString("Sound, video and game controllers",LanguageCode)},
            {DriverCategory.SmartCardReaders, translate.getLangString("Smart Card Readers",LanguageCode)},
            {DriverCategory.SystemDevices, translate.getLangString("System Devices",LanguageCode)},
            {DriverCategory.TapeDrives, translate.getLangString("Tape Drives",LanguageCode)},
            {DriverCategory.UsbDevices, translate.getLangString("USB Devices",LanguageCode)},
            {DriverCategory.WindowsCeUsbDevices, translate.getLangString("Windows CE USB Devices",LanguageCode)},
            {DriverCategory.WindowsPortableDevices, translate.getLangString("Windows Portable Devices",LanguageCode)},
            {DriverCategory.Monitors, translate.getLangString("Monitors",LanguageCode)},
            {DriverCategory.Processors, translate.getLangString("Processors",LanguageCode)},
            {DriverCategory.PrintQueues, translate.getLangString("Printers",LanguageCode)},
            {DriverCategory.Unknown, translate.getLangString("Unknown Devices",LanguageCode)}
        };

        /// <summary>
        /// Backing list for CategoriesWithDrivers. It is only reused unchanged while a
        /// single-device scan is running or paused.
        /// </summary>
        private static List<DriverData> _categoriesWithDrivers;
        /// <summary>
        /// Driver the user last selected or updated. It is cleared when a scan starts and otherwise
        /// ranks second, after the driver under update, in DetermineWhatDriverToAutoselect.
        /// </summary>
        public static Driver LastClickedDriver { get; set; }
        /// <summary>
        /// Status sent in the last progress update. GetScannerState reads it to keep showing that
        /// status while a single-device scan runs, and to keep showing an abort that the scanner
        /// now reports as paused.
        /// </summary>
        private static ScannerStatus _previousScannerStatus = ScannerStatus.NotScanned;
        /// <summary>
        /// Raised by IgnoreDriverClicked with the ignored driver, only when propagation is allowed.
        /// </summary>
        public static event Action<Driver> DriverIgnored;

        /// <summary>
        /// Inits page, this happens upon runtime of the application (for now)
        /// </summary>
        /// <param name="view"></param>
        /// <param name="scanner"></param>
        /// <param name="presenter"></param>
        public static void InitPage(IMainView view,DriversScanner scanner,License license, Presenter presenter)
        {
            // Exceptions are logged rather than rethrown, so a failed init keeps whatever fields
            // were already assigned; IsInitialized only checks the view.
            try
            {
                _view = view;
                _scanner = scanner;
                _license = license;
                _presenter = presenter;
                _lastProgressValue = 0;
                // Assigned through the setter, so it holds whatever drivers the scanner already
                // has, or the default empty categories.
                CategoriesWithDrivers = CreateDriversCategoriesList();


                // Multicast handlers run in subscription order, so LastClickedDriver is cleared
                // before the next handler's ChangeState picks the driver to auto-select.
                _scanner.ScanStarted += (sender, e) => LastClickedDriver = null;
                _scanner.ScanStarted += (sender, e) => ChangeState(e);
                _scanner.ScanAborted += (sender, e) => ChangeState(e);
                _scanner.ScanCompleted += (sender, e) => ChangeState(e);
                // Progress events bypass the full refresh and only update the progress section.
                _scanner.ScanProgressCallback += (sender, e) => SetScanProgress(e);
                _scanner.FixCompleted += (sender, e) => ChangeState(e);
                _scanner.FixStarted += (sender, e) => ChangeState(e);
                _scanner.FixAborted += (sender, e) => ChangeState(e);
                // Only a successful validation refreshes the progress section, with the last
                // stored percentage. This lets the registration flag and license fields appear
                // without waiting for a scan event.
                _license.ValidateComplete += isLicensed => {
                    if (isLicensed)
                    {
                        SetProgressSection(_lastProgressValue);
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Home.InitPage");
            }
        }

        /// <summary>
        /// True once InitPage has assigned the view, even if a later step in InitPage threw.
        /// </summary>
        public static bool IsInitialized => _view != null;

        /// <summary>
        /// True only when the scanner flags a single-device scan and its status is the running or
        /// paused single-device one. A single-device status without the flag counts as false.
        /// </summary>
        public static bool IsScanningUsbDevice => _scanner.IsSingleDeviceScan && (_scanner.ScannerStatus == ScannerStatus.PausedSingleDeviceScan || _scanner.ScannerStatus == ScannerStatus.RunningSingleDeviceScan);

        public static List<DriverData> CategoriesWithDrivers
        {
            // Reading has side effects: outside a single-device scan, each read rebuilds and
            // stores a new list.
            get
            {
                // Returns the list from before the single-device scan, so the whole-system
                // category view stays as it was.
                if(IsScanningUsbDevice)
                   return _categoriesWithDrivers;

                // Paused counts with completed and aborted, so the drivers found so far are
                // listed. Any other status, including RunningScan, shows the default categories
                // with empty driver lists.
                var scanIsComplete = _scanner.ScannerStatus == ScannerStatus.ScanCompleted
                    || _scanner.ScannerStatus == ScannerStatus.ScanAborted
                    || _scanner.ScannerStatus == ScannerStatus.PausedScan;

                if (scanIsComplete)
                {
                        _categoriesWithDrivers = CreateDriversCategoriesList();
                }
                else
                {
                    _categoriesWithDrivers = GetDefaultDriverCategories();
                }

                return _categoriesWithDrivers;
            }
            // Stores the list without rebuilding it; the next read outside a single-device scan
            // replaces it.
            set { _categoriesWithDrivers = value; }
        }

        /// <summary>
        /// Loads the page up
        /// </summary>
        /// 
        public static void Load()
        {
            // Same refresh sequence as ChangeState, without handing an event to the presenter. The
            // scan summary reads _previousScannerStatus before SetProgressSection replaces it, so
            // the order of these calls matters.
            try
            {
                SetSystemInfoSection();
                SetDriversCategorySection();
                SetScanSummarySection();
                SetProgressSection(_lastProgressValue);
                
            }
            catch (Exception e)
            {
                Logger.Report_Error(e,"Home.Load");
            }
        }

        /// <summary>
        /// Changes UI States based on scan process events and updates controls
        /// </summary>
        /// <param name="e">Events passed to the method</param>
        public static void ChangeState(EventArgs e)
        {
            try
            {
                // The event is handed to the presenter before any section is rebuilt; PageClicked
                // passes null here after pause and resume.
                _presenter.EventContainsException(e, true);
                SetSystemInfoSection();
                SetDriversCategorySection();
                SetScanSummarySection();
                // Uses the stored percentage, because these handlers receive only plain EventArgs
                // with no progress value.
                SetProgressSection(_lastProgressValue);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Home.ChangeState");
            }
            
        }

        public static void SetScanProgress(System.ComponentModel.ProgressChangedEventArgs e)
       {
           try
           {
               // During a single-device scan, the whole-system progress bar and the stored
               // percentage are left untouched.
               if (IsScanningUsbDevice)
               {
                   return;
               }

                // Sent before the check below, so Int32.MinValue still reaches the page.
                SetProgressSection(e.ProgressPercentage);

                // Int32.MinValue is forwarded but never stored, so the next Load or ChangeState
                // resends the previous percentage. For example, 40 followed by MinValue leaves 40
                // stored.
                if (e.ProgressPercentage != Int32.MinValue)
                {
                    _lastProgressValue = e.ProgressPercentage;
                }
            }
           catch (Exception ex)
           {
               Logger.Report_Error(ex,"Home.SetScanProgress");
           }
       }


        public static void PageClicked(Buttons button)
        {
            try
            {
                // Scan and Rescan both start a scan. Scan, Rescan and Stop rely on the subscribed
                // scanner events to refresh, while Pause and Resume refresh at once because no
                // subscribed event covers them.
                switch (button)
                {
                    case Buttons.Scan:
                        _presenter.StartButtonClicked();
                        break;
                    case Buttons.Pause:
                        _presenter.PauseButtonClicked();
                        ChangeState(null);
                        break;
                    case Buttons.Resume:
                        _presenter.ResumeButtonClicked();
                        ChangeState(null);
                        break;
                    case Buttons.Stop:
                        _presenter.StopButtonClicked();
                        break;
                    case Buttons.Rescan:
                        _presenter.StartButtonClicked();
                        break;
                    case Buttons.RegisterNow:
                        // Does nothing when already licensed; otherwise opens registration with
                        // the device image.
                        if (_license.Status != LicenseStatus.Valid)
                            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.DeviceImage);
                        break;
                    case Buttons.UpdateDrivers:
                        // Unlicensed users get the registration cart with the system image;
                        // licensed users go to the scanner page.
                        if (_license.Status != LicenseStatus.Valid)
                            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
                        else
                            _presenter.MainPageNavigateRequest(Main.Pages.Scanner);
                        break;
                    case Buttons.DriverDetails:
                        _presenter.MainPageNavigateRequest(Main.Pages.Scanner);
                        break;
                    case Buttons.CustomizeNow:
                        _presenter.MainPageNavigateRequest(Main.Pages.Settings);
                        break;
                    case Buttons.ConfigureNow:
                        // The tab switch only happens if the presenter accepted the navigation.
                        if (_presenter.TryNavigateMainPage(Main.Pages.Settings))
                        {
                            _view.NavigateToTab(Tabs.Settings, UIPages.SettingsTabs.Scheduler);
                        }                        
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e,"Home.PageClicked");
            }
        }

        /// <summary>
        /// Values are fixed explicitly, so reordering members does not change their numbers.
        /// </summary>
        public enum Buttons
        {
            Stop = 1,
            Scan = 2,
            Pause = 3,
            Resume = 4,
            UpdateDrivers = 5,
            RegisterNow = 6,
            Rescan = 7,
            DriverDetails = 8,
            CustomizeNow = 9,
            ConfigureNow = 10
        }

        /// <summary>
        /// The member name is sent as text in the registration query string, so renaming a member
        /// changes that text.
        /// </summary>
        public enum UpdateClickSource
        {
            Toaster2 = 0,
            Toaster3 = 1,
            Other = 2
        }


        /// <summary>
        /// category is a numeric string such as "3", parsed with Convert.ToInt16 and cast to
        /// DriverCategory. There is no try/catch here: a non-numeric string or a category absent
        /// from DetectedDrivers throws to the caller, and an unknown device name stores null.
        /// </summary>
        public static void DriverSelectedClicked(string deviceName, string category)
        {          
            LastClickedDriver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(driver => driver.Name == deviceName);
        }
        /// <summary>
        /// User clicked on driver to update
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="category"></param>
        /// <param name="clickSource"></param>
        public static void UpdateDriverClicked(string deviceName,string category,UpdateClickSource clickSource = UpdateClickSource.Other)
        {
            try
            {
                // Same lookup as DriverSelectedClicked. The driver is highlighted in the view
                // before the license check, so it is selected whichever path follows.
                LastClickedDriver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(driver => driver.Name == deviceName);
                AutoSelectDriverInDriversView(LastClickedDriver);

                if (_license.Status != LicenseStatus.Valid)
                {
                    // Any open register flow is hidden before one of the registration screens
                    // below is loaded.
                    RegisterFlow.Hide();

                    if (clickSource == UpdateClickSource.Toaster2 || clickSource == UpdateClickSource.Other || clickSource == UpdateClickSource.Toaster3)
                    {
                        _view.ShowWindowInFront(false);
                        RegisterNow.Load(RegisterNow.State.AskForRegistration, false);

                        // For click source Toaster2 the suffix becomes
                        // "&unique=true&actdesc=Toaster2".
                        _presenter.OpenRegistrationPage(ImageTypeOnCart.DeviceImage, "&unique=true&actdesc=" + clickSource.ToString());
                    }
                    else
                    {
                        _view.ShowWindowInFront(true);
                        RegisterFlow.Load(RegisterFlow.LoadOn.ScanCompleted, "", LastClickedDriver);
                    }
                }
                else
                {
                    // Licensed path: a running update blocks a second one, and
                    // IsDriverUpdateAllowed has already shown its message when it returns false.
                    if(!IsDriverUpdateAllowed()) return;

                    _view.ShowWindowInFront(true);
                    // The update receives the raw name and category strings, not the driver found
                    // above.
                    UpdateDrivers.GetInstance().StartDriverUpdate(deviceName, category);
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e,"Home.UpdateDriverClicked");
            }
        }

        /// <summary>
        /// Has no try/catch, so lookup failures reach the caller.
        /// </summary>
        public static void IgnoreDriverClicked(string deviceName,string category,bool allowEventPropagation = true)
        {
            // Unlike the other click handlers, Enum.Parse accepts either a member name or a
            // numeric string, and it throws for anything else.
            var driverCategory = (DriverCategory) Enum.Parse(typeof(DriverCategory), category);
            Driver driver = _scanner.DetectedDrivers[driverCategory].Find(driver1 => driver1.Name == deviceName);
            // Load then rebuilds all sections, which also auto-selects a driver; the next line
            // overrides that choice with the next updatable driver after the ignored one.
            _scanner.IgnoreDriver(driver);
            Load();
            AutoSelectDriverInDriversView(GetNextUpdatableDriverAfter(driver));
            // The null check avoids invoking an event that has no subscribers. Passing
            // allowEventPropagation as false ignores the driver without notifying them.
            if (DriverIgnored != null)
            {
                if(allowEventPropagation)
                    DriverIgnored(driver);
            }
        }

        /// <summary>
        /// Flattens the detected drivers in dictionary order and keeps only the target plus drivers
        /// that are neither ignored nor up to date. It then searches forward from the target,
        /// wrapping to the start. Example: a kept list [A, T, C] returns C, [A, T] wraps and
        /// returns A, and [T] returns null. The target is kept even if already ignored, so its
        /// position anchors the search.
        /// </summary>
        private static Driver GetNextUpdatableDriverAfter(Driver driverToBeIgnored)
        {
            List<Driver> allDriversListInOrderOfDisplayOnFirstLoad = new List<Driver>();

            foreach (var keyAndValue in _scanner.DetectedDrivers)
            {
                allDriversListInOrderOfDisplayOnFirstLoad.AddRange(keyAndValue.Value);
            }

            allDriversListInOrderOfDisplayOnFirstLoad.RemoveAll(driver => driver != driverToBeIgnored && ( driver.Ignore || driver.ScanState == DriverScanState.UpToDate));

            // If the target is not found, the index is -1, so the first loop scans the whole list
            // from 0 and the wrap-around loop does not run.
            int indexOfDriverToBeIgnored = allDriversListInOrderOfDisplayOnFirstLoad.FindIndex(driver => driver == driverToBeIgnored);
            for (int i = indexOfDriverToBeIgnored + 1; i < allDriversListInOrderOfDisplayOnFirstLoad.Count; i++)
            {
                //You dont actually need this if condition because RemoveAll(...) above removes driver if its driver.Ignore || driver.ScanState == DriverScanState.UpToDate
                //and there can not be a driver with Driver.Ignore true or DriverScanState.UpToDate in this list so this if condition can never be false - there for redundant; keeping it for safety
                if (allDriversListInOrderOfDisplayOnFirstLoad[i].ScanState != DriverScanState.UpToDate) 
                {
                    return allDriversListInOrderOfDisplayOnFirstLoad[i];
                }
            }

            for (int i = 0; i < indexOfDriverToBeIgnored; i++)
            {
                //You dont actually need this if condition because RemoveAll(...) above removes driver if its driver.Ignore || driver.ScanState == DriverScanState.UpToDate
                //and there can not be a driver with Driver.Ignore true or DriverScanState.UpToDate in this list so this if condition can never be false - there for redundant; keeping it for safety
                if (allDriversListInOrderOfDisplayOnFirstLoad[i].ScanState != DriverScanState.UpToDate)
                {
                    return allDriversListInOrderOfDisplayOnFirstLoad[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false, after showing a blocking message, while the scanner reports an update in
        /// progress.
        /// </summary>
        private static bool IsDriverUpdateAllowed()
        {
            if (_scanner.ScannerStatus == ScannerStatus.UpdatingDrivers)
            {
                // The first translated string must keep its {0} placeholder, which string.Format
                // fills with the name of the driver under update.
                MessageBox.Show(string.Format(translate.getLangString("Driver Whiz is busy updating your {0} device.",LanguageCode) +
                                              Environment.NewLine +
                                              translate.getLangString("Please wait for it to complete before performing a second update.",LanguageCode),
                                              UpdateDrivers.GetInstance().DriverUnderUpdate.Name),
                                "NorleZo");
                return false;
            }

            return true;
        }

        private static void SetSystemInfoSection()
        {
            // Both image fields get the same value: the system image path when it is non-empty,
            // otherwise the landing page image path.
            SystemInfo.FriendlySystemInfo.ImagePath = (!string.IsNullOrEmpty(_scanner.SystemImagePath)) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath;
            SystemInfo.FriendlySystemInfo.LandingImagePath = (!string.IsNullOrEmpty(_scanner.SystemImagePath)) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath;

            // The whole FriendlySystemInfo object is serialized after its image fields are set, so
            // the page receives the chosen paths.
            string data = JsonConvert.SerializeObject(SystemInfo.FriendlySystemInfo);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, SystemInfoModel, SetMethod, data);
        }

        private static void SetDriversCategorySection()
        {
            // Reading CategoriesWithDrivers here rebuilds the list. IsSemBuild is true whenever
            // any detected driver, ignored or not, has a landing image path.
            string data = JsonConvert.SerializeObject(new DriverCategoriesData() { DriverCategories = CategoriesWithDrivers, IsSemBuild = ((GetLandingPageDriver() != null)) });
            _view.InvokeObjectMethodOnIFrameDomain(Domain, DriversCategoryModel, SetMethod, data);
            // Every category refresh also resends the auto-selected driver, which can be null.
            AutoSelectDriverInDriversView(DetermineWhatDriverToAutoselect());
        }

        private static void SetScanSummarySection()
        {
            // The counts are computed first but replaced by "..." placeholders in two cases:
            // during a full running scan, or when the status is a single-device one but the
            // scanner is not flagged as single-device. A flagged single-device scan, and every
            // other status, sends the real counts.
            var driversState = GetDriversPerState();
            if (_scanner.ScannerStatus == ScannerStatus.RunningSingleDeviceScan || _scanner.ScannerStatus == ScannerStatus.PausedSingleDeviceScan)
            {
                if (!_scanner.IsSingleDeviceScan)
                {
                    SetDefaultScanSummarySection();
                    return;
                }
            }
            else if (_scanner.ScannerStatus == ScannerStatus.RunningScan)
            {
                SetDefaultScanSummarySection();
                return;
            }

           string data = JsonConvert.SerializeObject(driversState);
           _view.InvokeObjectMethodOnIFrameDomain(Domain, ScanSummaryModel, SetMethod, data);
        }


        /// <summary>
        /// Unfixed is missing plus out-of-date, and Fixed is the up-to-date count; with "2" missing
        /// and "3" out of date, Unfixed is "5". PpiOrSemType is "SEM" when any driver has a landing
        /// image, otherwise "PPI".
        /// </summary>
        private static void SetProgressSection(int progress)
        {
            ScanSummaryData driversState = GetDriversPerState();
            // The counts arrive as strings from GetDriversPerState and are parsed back to numbers
            // here.
            int unfixed = Convert.ToInt16(driversState.Missing) + Convert.ToInt16(driversState.OutOfDate);

            // Read before _previousScannerStatus is overwritten below, since GetScannerState
            // compares against the status from the last update.
            ScannerStatus scannerStatus = GetScannerState();
            var data = JsonConvert.SerializeObject(new ProgressData() 
                                                    { 
                                                        State = scannerStatus, 
                                                        IsRegistered = _license.Status == LicenseStatus.Valid,
                                                        PpiOrSemType = GetLandingPageDriver() != null ? "SEM" : "PPI",
                                                        Drivers = new ScannedDriversData()
                                                        {
                                                            Unfixed = unfixed.ToString(),
                                                            Fixed = driversState.UpToDate
                                                        },
                                                        Progress = progress,
                                                        LicenseType = _license.Type.ToString(),
                                                        keyValue = _license.Value.ToString()
                                                    });

            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, SetMethod, data);
            // Stored only after the data has been sent, so the next call treats this status as the
            // previous one.
            _previousScannerStatus = scannerStatus;
        }

        private static List<DriverData> CreateDriversCategoriesList()
        {
            // Builds one entry per detected category that still has at least one non-ignored
            // driver, in the dictionary's order, named from DriversCategories or the enum name.
            // With no detected drivers, it returns the default empty categories instead.
            List<DriverData> categories = new List<DriverData>();

            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (var driverCategory in _scanner.DetectedDrivers)
                {
                    if (driverCategory.Value.FindAll(driver => driver.Ignore == false).Count > 0)
                    {
                        DriverData data = new DriverData()
                        {
                            Name = DriversCategories.ContainsKey(driverCategory.Key) ? DriversCategories[driverCategory.Key] : driverCategory.Key.ToString(),
                            Category = driverCategory.Key,
                            State = GetLowestStateFromList(driverCategory.Value),
                            // This filter is introduced to make sure ignored drivers are not shown on UI, but still keep them in the list so they can be added back
                            Drivers = driverCategory.Value.FindAll(driver => driver.Ignore == false)
                        };
                        categories.Add(data);
                    }
                }
            }
            else
            {
                categories = GetDefaultDriverCategories();
            }

            return categories;
        }

        private static List<DriverData> GetDefaultDriverCategories()
        {
            // Lists every category with an empty driver list and one shared state taken from the
            // scanner status: Scanning for a running single-device scan, Paused for a paused one,
            // NotSet otherwise.
            List<DriverData> categories = new List<DriverData>();

            DriverScanState defaultState = (_scanner.ScannerStatus == ScannerStatus.RunningSingleDeviceScan)?DriverScanState.Scanning : DriverScanState.NotSet;

            switch (_scanner.ScannerStatus)
            {
                case ScannerStatus.RunningSingleDeviceScan:
                    defaultState = DriverScanState.Scanning;
                    break;
                case ScannerStatus.PausedSingleDeviceScan:
                    defaultState = DriverScanState.Paused;
                    break;
                default:
                    defaultState = DriverScanState.NotSet;
                    break;
            }

            // One entry per DriverCategory value, in enum order, each with an empty driver list;
            // aliases share a value, so each value is taken once.
            foreach (Enum driverCategory in Enum.GetValues(typeof(DriverCategory)).Cast<Enum>().Distinct())
            {
                DriverData data = new DriverData()
                {
                    Name = DriversCategories.ContainsKey((DriverCategory) driverCategory) ? DriversCategories[(DriverCategory) driverCategory] : driverCategory.ToString(),
                    Category = (DriverCategory) driverCategory,
                    State = defaultState,
                    Drivers = new List<Driver>()
                };
                categories.Add(data);
            }

            return categories;
        }

        /// <summary>
        /// Status reported to the page. During a single-device scan, the last sent status is
        /// repeated so the page keeps its whole-system state. After an abort, a scanner now
        /// reporting PausedScan is still shown as aborted.
        /// </summary>
        private static ScannerStatus GetScannerState()
        {
            if (IsScanningUsbDevice)
            {
                return _previousScannerStatus;
            }
            if (_previousScannerStatus == ScannerStatus.ScanAborted && _scanner.ScannerStatus == ScannerStatus.PausedScan)
            {
                return ScannerStatus.ScanAborted;
            }
            return _scanner.ScannerStatus;
        }

        /// <summary>
        /// Returns the first DriverScanState, in the enum's numeric order, held by any non-ignored
        /// driver in the list, so "lowest" means lowest enum value. A running single-device scan
        /// always yields Scanning, and a list with only ignored drivers yields NotSet.
        /// </summary>
        private static DriverScanState GetLowestStateFromList(List<Driver> category)
        {
            if (_scanner.ScannerStatus == ScannerStatus.RunningSingleDeviceScan)
            {
                return DriverScanState.Scanning;
            }

            foreach (var state in Enum.GetValues(typeof(DriverScanState)))
            {
                if (category.FindAll(driver => driver.Ignore == false).Find(driver => driver.ScanState == (DriverScanState) state) != null)
                {
                    return (DriverScanState) state;
                }
            }
            return DriverScanState.NotSet;
        }

        public static Driver DetermineWhatDriverToAutoselect()
        {
            // We are preserving order deliverately so when update for this driver is done we jump to LastClickedDriver
            Driver driverUnderUpdate = UpdateDrivers.GetInstance().DriverUnderUpdate;
            // Priority: the driver under update, then LastClickedDriver, then the landing page
            // driver, then the first out-of-date or missing driver, else null. All three
            // candidates are looked up before any is checked.
            Driver outOfDateOrMissingDriver = GetFirstOutOfDateOrMissingDriver();
            Driver landingPageDriver = GetLandingPageDriver();

            if (driverUnderUpdate != null)
                return driverUnderUpdate;

            if (LastClickedDriver != null)
                return LastClickedDriver;

            if (landingPageDriver != null)
            {
                // Storing it as LastClickedDriver makes later calls return it through the branch
                // above.
                LastClickedDriver = landingPageDriver;
                if (!String.IsNullOrEmpty(_scanner.LandingPageImagePath))
                {
                    // The driver's own ImagePath is overwritten with the scanner's landing image
                    // whenever that path is non-empty.
                    landingPageDriver.ImagePath = _scanner.LandingPageImagePath;
                }
                return landingPageDriver;
            }
            return outOfDateOrMissingDriver; // Auto-selected drivers should be one who is out-of-date or missing. If neither is true return null
        }

        private static Driver GetFirstOutOfDateOrMissingDriver()
        {
            // Walks categories and drivers in dictionary order and returns the first non-ignored
            // driver that is out of date or missing. It returns null when none matches or nothing
            // was detected.
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (var driverCategory in _scanner.DetectedDrivers)
                {
                    foreach (var driver in driverCategory.Value)
                    {
                        if (driver.Ignore == false && (driver.ScanState == DriverScanState.OutOfDate || driver.ScanState == DriverScanState.Missing))
                        {
                            return driver;
                        }
                    }
                }
            }
            return null;
        }

        public static Driver GetLandingPageDriver()
        {
            // Returns the first detected driver, ignored ones included, with a non-empty
            // LandingImagePath. Its presence is what marks SEM in the category and progress data.
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (var driverCategory in _scanner.DetectedDrivers)
                {
                    foreach (var driver in driverCategory.Value)
                    {
                        if (!String.IsNullOrEmpty(driver.LandingImagePath))
                        {
                            return driver;
                        }
                    }
                }
            }
            return null;
        }


        private static void AutoSelectDriverInDriversView(Driver driver)
        {
            // Json.NET serializes a null driver as the text null, which is passed on to
            // selectDriver like any other value.
            var data = JsonConvert.SerializeObject(driver);

            _view.InvokeObjectMethodOnIFrameDomain(Domain, DriversCategoryModel, DriverSelectMethod, data);
        }


        private static void SetDefaultScanSummarySection()
        {
            // Sends "..." for all three counts with the live scanner status, for the cases where
            // SetScanSummarySection shows no counts.
            var data = JsonConvert.SerializeObject(new ScanSummaryData(){Missing = "...", OutOfDate = "...", UpToDate = "...", ScannerState = _scanner.ScannerStatus});
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ScanSummaryModel, SetMethod, data);
        }

        /// <summary>
        /// This method returns ScanSummaryData based on detected drivers state and chages it ot ScanSummaryData model if scan is not complete
        /// </summary>
        /// <returns></returns>
        public static ScanSummaryData GetDriversPerState()
        {
            // Counts non-ignored drivers per state; drivers in other states, such as Scanning or
            // NotSet, are not counted. The counts are returned as strings: two missing and one up
            // to date give "2", "0", "1". ScannerState comes from GetScannerState, not straight
            // from the scanner.
            int missing = 0;
            int outOfDate = 0;
            int upToDate = 0;

            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (var driverCategory in _scanner.DetectedDrivers)
                {
                    foreach (var driver in driverCategory.Value)
                    {
                        if (driver.Ignore == false)
                        {
                            switch (driver.ScanState)
                            {
                                case DriverScanState.Missing:
                                    missing++;
                                    break;
                                case DriverScanState.OutOfDate:
                                    outOfDate++;
                                    break;
                                case DriverScanState.UpToDate:
                                    upToDate++;
                                    break;
                            }
                        }
                    }
                }
            }

            return new ScanSummaryData() { Missing = missing.ToString(), OutOfDate = outOfDate.ToString(), UpToDate = upToDate.ToString(), ScannerState = GetScannerState(), IsRegistered = _license.Status == LicenseStatus.Valid};
        }

        public static void StartProgressAnimation()
        {
            // Tells the page to start its progress bar animation, with an empty string as the
            // payload.
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, StartProgressBar, "");
        }

        public static void StopProgressAnimation()
        {
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, StopProgressBar, "");
        }

        public static DialogResult ShowMessageBox(string message, string title, MessageBoxButtons messageBoxButtons)
        {
            // The animation is stopped while the modal box blocks and restarted after it closes,
            // whatever its state was before.
            StopProgressAnimation();
            DialogResult dialogResult = MessageBox.Show(message, title, messageBoxButtons);
            StartProgressAnimation();
            return dialogResult;
        }
  
        /// <summary>
        /// Serialized with Json.NET, so these public field names become JSON property names read by
        /// the page; this holds for every nested data class below.
        /// </summary>
        public class ScanSummaryData
        {
            public string Missing;
            public string OutOfDate;
            public string UpToDate;
            public ScannerStatus ScannerState;
            public bool IsRegistered;
        }

        public class SystemInformationData
        {
            public string SystemType;
            public string OsName;
            public string BitVersion;
            public string Ram;
            public string Processor;
            public string ImagePath;
            public string LandingImagePath;
        }

        /// <summary>
        /// keyValue keeps its lowercase name in the JSON, unlike the other fields.
        /// </summary>
        public class ProgressData
        {
            public ScannerStatus State;
            public bool IsRegistered;
            public string PpiOrSemType;
            public ScannedDriversData Drivers;
            public int Progress;
            public string LicenseType;
            public string keyValue;
        }

        public class ScannedDriversData
        {
            public string Fixed;
            public string Unfixed;
        }

        public class DriverCategoriesData
        {
            public List<DriverData> DriverCategories;
            public bool IsSemBuild;
        }

        public class DriverData
        {
            public DriverCategory Category;
            public string Name;
            public DriverScanState State;
            /// <summary>
            /// Starts as an empty list, so an entry built without drivers serializes as an empty
            /// array rather than null.
            /// </summary>
            public List<Driver> Drivers = new List<Driver>(); 
        }
    }
}
