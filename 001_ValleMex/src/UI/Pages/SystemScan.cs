/*
 * Feeds a scan page hosted in an embedded web frame. It keeps the view, scanner, license and
 * presenter from InitPage in static fields and rebuilds four sections from the scanner's detected
 * drivers: system info, driver categories, scan summary and progress. Each section is serialized
 * to JSON with Json.NET and sent through InvokeObjectMethodOnIFrameDomain. InitPage must run
 * before any other member, because every other method dereferences those fields. Scanner and
 * license events call back into ChangeState, SetScanProgress and SetProgressSection. Clicks from
 * the page go to the presenter, the register flow or the update component, and the last clicked
 * driver is kept so the selection survives redraws.
 */
namespace ValleMex.UI.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Licensing;
    using MVP;
    using Newtonsoft.Json;
    using Popups;
    using Scanner;
    using Utils;
    using License = ValleMex.Licensing.License;

    public class SystemScan
    {

        /// <summary>
        /// Static field initializers run in textual order, so LanguageCode is read before
        /// DriversCategories below is built. Both are fixed when the class is first touched, so a
        /// later language change does not rename these labels.
        /// </summary>
        public static string LanguageCode = UserSettings.GeneralSettings.GetInstance().Language.Value.ToString();
        /// <summary>
        /// Maps categories to translated display labels. A category missing from this map is shown
        /// under its enum name by CreateDriversCategoriesList and GetDefaultDriverCategories.
        /// </summary>
        private static readonly Dictionary<DriverCategory, string> DriversCategories = new Dictionary<DriverCategory, string>
        {
            {DriverCategory.BiometricDevices, Language.translate.getLangString("Biometric Devices",LanguageCode)},
            {DriverCategory.BluetoothDevices, Language.translate.getLangString("Bluetooth Devices",LanguageCode)},
            {DriverCategory.DvdOrCdRomDrives,Language.translate.getLangString("DVD/CD-ROM Drives",LanguageCode)},
            {DriverCategory.DisplayAdapters, Language.translate.getLangString("Display Adapters",LanguageCode)},
            {DriverCategory.DiskDrives, Language.translate.getLangString("Disk Drives",LanguageCode)},
            {DriverCategory.FloppyDrive,  Language.translate.getLangString("Floppy Drive",LanguageCode)},
            {DriverCategory.FirewireDevices,  Language.translate.getLangString("Firewire Devices",LanguageCode)},
            {DriverCategory.HardDiskControllers, Language.translate.getLangString("Hard Disk Controllers",LanguageCode)},
            {DriverCategory.HumanInterfaceDevices, Language.translate.getLangString("Human Interface Devices",LanguageCode)},
            {DriverCategory.ImagingDevices, Language.translate.getLangString("Imaging Devices",LanguageCode)},
            {DriverCategory.InfraredDevices, Language.translate.getLangString("Infrared Devices",LanguageCode)},
            {DriverCategory.Keyboards, Language.translate.getLangString("Keyboards",LanguageCode)},
            {DriverCategory.Modems, Language.translate.getLangString("Modems",LanguageCode)},
            {DriverCategory.MultifunctionPcmcia, Language.translate.getLangString("Multifunction PCMCIA",LanguageCode)},
            {DriverCategory.MiceAndOtherPointingDevices, Language.translate.getLangString("Mice and other pointing devices",LanguageCode)},
            {DriverCategory.MemoryTechnologyDrivers, Language.translate.getLangString("Memory Technology Drivers",LanguageCode)},
            {DriverCategory.NetworkAdapters, Language.translate.getLangString("Network Adapters",LanguageCode)},
            {DriverCategory.PcmciaDevices, Language.translate.getLangString("PCMCIA Devices",LanguageCode)},
            {DriverCategory.PortsComAndLpt,Language.translate.getLangString("Ports (COM &amp; LPT)",LanguageCode)},
            {DriverCategory.Printers, Language.translate.getLangString("Printers",LanguageCode)},
            {DriverCategory.SdHostAdapters, Language.translate.getLangString("SD Host Adapters", LanguageCode)},
            {DriverCategory.SoundVideoAndGameControllers, Language.translate.getLangString("Sound, video and game controllers",LanguageCode)},
            {DriverCategory.SmartCardReaders, Language.translate.getLangString("Smart Card Readers",LanguageCode)},
            {DriverCategory.SystemDevices, Language.translate.getLangString("System Devices",LanguageCode)},
            {DriverCategory.TapeDrives, Language.translate.getLangString("Tape Drives",LanguageCode)},
            {DriverCategory.UsbDevices, Language.translate.getLangString("USB Devices",LanguageCode)},
            {DriverCategory.WindowsCeUsbDevices,Language.translate.getLangString("Windows CE USB Devices",LanguageCode)},
            {DriverCategory.WindowsPortableDevices, Language.translate.getLangString("Windows Portable Devices",LanguageCode)},
            {DriverCategory.Monitors, Language.translate.getLangString("Monitors",LanguageCode)},
            {DriverCategory.Processors,  Language.translate.getLangString("Processors",LanguageCode)},
            {DriverCategory.SerialBusControllers,Language.translate.getLangString("Serial Bus Controllers",LanguageCode)},
            {DriverCategory.UnknownDevices,Language.translate.getLangString("Unknown Devices",LanguageCode)}
        };

        /// <summary>
        /// Set by InitPage. IsInitialized reports whether it is non-null.
        /// </summary>
        private static IMainView _view;

        /// <summary>
        /// Every call to InvokeObjectMethodOnIFrameDomain passes Domain, one of the model names and
        /// one of the method names. Together they pick which section of the page is set, selected
        /// or animated.
        /// </summary>
        private const string Domain = "SystemScan";
        private const string SystemInfoModel = "SystemInfoModel";
        private const string ProgressModel = "ProgressModel";
        private const string DriversCategoryModel = "DriversCategoryModel";
        private const string ScanSummaryModel = "ScanSummaryModel";
        private const string SetMethod = "set";
        private const string DriverSelectMethod = "selectDriver";
        private const string StopProgressBar = "stopProgressBar";
        private const string StartProgressBar = "startProgressBar";
        private static DriversScanner _scanner;
        private static License _license;
        private static Presenter _presenter;
        /// <summary>
        /// Last real percentage received by SetScanProgress. Full redraws from Load, ChangeState
        /// and license validation reuse it when no new progress event is at hand.
        /// </summary>
        private static int _lastProgressValue;

        /// <summary>
        /// Backing list for CategoriesWithDrivers. It is returned untouched while a single-device
        /// fix runs, so the category view stays frozen during that fix.
        /// </summary>
        private static List<DriverData> _categoriesWithDrivers;
        /// <summary>
        /// Status most recently sent in ProgressData. GetScannerState reads it to hold the shown
        /// status during a single-device fix and to keep a with-errors result from turning into a
        /// success.
        /// </summary>
        private static ScannerStatus _previousScannerStatus = ScannerStatus.Waiting;
        /// <summary>
        /// Cleared on every ScanStarted. After the driver under update, it is the preferred choice
        /// in DetermineWhatDriverToAutoselect.
        /// </summary>
        public static Driver LastClickedDriver { get; set; }

        /// <summary>
        /// Raised by IgnoreDriverClicked with the driver just ignored, unless the caller turns
        /// propagation off.
        /// </summary>
        public static event Action<Driver> DriverIgnored;

        /// <summary>
        /// Every call subscribes a new set of handlers to the scanner and license. Repeated calls
        /// therefore make each event run the handlers once per call. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        public static void InitPage(IMainView view, DriversScanner scanner, License license, Presenter presenter)
        {
            try
            {
                _view = view;
                _scanner = scanner;
                _license = license;
                _presenter = presenter;
                _lastProgressValue = 0;
                // Assigns the field through the setter. Later reads of the getter rebuild the list
                // anyway, depending on scanner status.
                CategoriesWithDrivers = CreateDriversCategoriesList();

                _scanner.ScanStarted += (sender, e) => { LastClickedDriver = null; };
                _scanner.FixingProgressCallback += (sender, e) => SetScanProgress(e);
                _scanner.FixCompleted += (sender, e) => ChangeState(e);
                _scanner.FixStarted += (sender, e) => ChangeState(e);
                _scanner.FixAborted += (sender, e) => ChangeState(e);
                // Only a successful validation redraws progress, so IsRegistered, LicenseType and
                // keyValue reflect the new license. A failed validation leaves the section as it
                // was.
                _license.ValidateComplete += isLicensed =>
                {
                    if (isLicensed)
                    {
                        SetProgressSection(_lastProgressValue);
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemScan.InitPage");
            }
        }

        public static bool IsInitialized { get => _view != null; }

        /// <summary>
        /// True only for a single-device scan that is fixing or paused. While it holds, the
        /// category list, progress updates and displayed status all stay frozen.
        /// </summary>
        public static bool IsScanningUsbDevice
        {
            get => _scanner.IsSingleDeviceScan &&
            (_scanner.ScannerStatus == ScannerStatus.Fixing || _scanner.ScannerStatus == ScannerStatus.Paused);

        }

        /// <summary>
        /// Rebuilds on every read unless a single-device fix is running. After ScanCompleted or
        /// either fixing-completed status, it lists only categories that still have non-ignored
        /// drivers. In any other status, such as Scanning, it returns one empty default entry per
        /// category value.
        /// </summary>
        public static List<DriverData> CategoriesWithDrivers
        {
            get
            {
                if (IsScanningUsbDevice)
                {
                    return _categoriesWithDrivers;
                }
                var hasScanResults = _scanner.ScannerStatus == ScannerStatus.ScanCompleted ||
                    _scanner.ScannerStatus == ScannerStatus.FixingCompletedSuccessfully || _scanner.ScannerStatus == ScannerStatus.FixingCompletedWithErrors;

                if (hasScanResults)
                {
                    _categoriesWithDrivers = CreateDriversCategoriesList();
                }
                else
                {
                    _categoriesWithDrivers = GetDefaultDriverCategories();
                }
                return _categoriesWithDrivers;
            }

            set => _categoriesWithDrivers = value;
        }

        /// <summary>
        /// SetProgressSection runs last and is the only place that updates _previousScannerStatus.
        /// The summary section computed before it therefore uses the status saved by the previous
        /// refresh.
        /// </summary>
        public static void Load()
        {
            try
            {
                SetSystemInfoSection();
                SetDriversCategorySection();
                SetScanSummarySection();
                SetProgressSection(_lastProgressValue);
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemScan.Load");
            }
        }

        /// <summary>
        /// Called with scanner event args and with null from PageClicked. The args go to the
        /// presenter first, then the same four sections as in Load are redrawn.
        /// </summary>
        public static void ChangeState(EventArgs e)
        {
            try
            {
                _presenter.EventContainsException(e, true);
                SetSystemInfoSection();
                SetDriversCategorySection();
                SetScanSummarySection();
                SetProgressSection(_lastProgressValue);
            }
            catch (Exception ex)
            {

                ValleMex.Utils.Logger.Report_Error(ex, "SystemScan.ChangeState");
            }
        }

        /// <summary>
        /// While a single-device fix runs, progress is ignored entirely. An int.MinValue percentage
        /// is still sent to the page but not stored. For example, after 40 then MinValue, the page
        /// receives MinValue while _lastProgressValue stays 40 for later redraws.
        /// </summary>
        public static void SetScanProgress(ProgressChangedEventArgs e)
        {
            try
            {
                if (IsScanningUsbDevice)
                {
                    return;
                }
                SetProgressSection(e.ProgressPercentage);
                if (e.ProgressPercentage != int.MinValue)
                {
                    _lastProgressValue = e.ProgressPercentage;
                }
            }
            catch (Exception ex)
            {

                ValleMex.Utils.Logger.Report_Error(ex, "SystemScan.SetScanProgress");
            }
        }

        /// <summary>
        /// Scan and Rescan both go to StartButtonClicked. Pause and Resume redraw at once with null
        /// args, while Scan and Stop rely on later scanner events to redraw. RegisterNow and
        /// UpdateDrivers do nothing once the license is valid.
        /// </summary>
        public static void PageClicked(Buttons button)
        {
            try
            {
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
                        if (_license.Status != LicenseStatus.Valid)
                        {
                            _presenter.ShowPopupSubmitKey(true, false);
                            _presenter.OpenRegistrationPage(ImageTypeOnCart.DeviceImage, "");
                        }
                        break;
                    case Buttons.UpdateDrivers:
                        if (_license.Status != LicenseStatus.Valid)
                        {
                            RegisterFlow.Load(RegisterFlow.LoadOn.ScanCompleted, "DriverScreen", null);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemScan.PageClicked");
            }
        }

        /// <summary>
        /// Expects the category as numeric text, converted with Convert.ToInt16 and cast to
        /// DriverCategory. A category absent from DetectedDrivers throws, and there is no handler
        /// here. An unmatched name sets LastClickedDriver to null.
        /// </summary>
        public static void DriverSelectedClicked(string deviceName, string category)
        {
            LastClickedDriver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(delegate (Driver driver) { return driver.Name == deviceName; });
        }

        /// <summary>
        /// The same numeric lookup as DriverSelectedClicked, but failures are logged. The clicked
        /// driver is pushed to the page as selected before the license is checked, so the selection
        /// shows even when registration is demanded.
        /// </summary>
        public static void UpdateDriverClicked(string deviceName, string category, UpdateClickSource clickSource = UpdateClickSource.Other)
        {
            try
            {
                LastClickedDriver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(driver => driver.Name == deviceName);
                AutoSelectDriverInDriversView(LastClickedDriver);
                if (_license.Status != LicenseStatus.Valid)
                {
                    // Starts a validation of the current key through the License singleton before
                    // the register flow is hidden and registration is offered. A success raises
                    // ValidateComplete, which redraws progress.
                    License.GetInstance().Validate(_license.Value,true);
                    RegisterFlow.Hide();
                    if (clickSource == UpdateClickSource.Toaster2 || clickSource == UpdateClickSource.Toaster3)
                    {
                        _view.ShowWindowInFront(false);
                        RegisterNow.Load(Popups.RegisterNow.State.AskForRegistration);
                        // The enum name is appended, so a click from Toaster2 adds
                        // "&unique=true&actdesc=Toaster2" to the registration page request.
                        _presenter.OpenRegistrationPage(ImageTypeOnCart.DeviceImage,"&unique=true&actdesc="+ clickSource);
                    }
                    else
                    {
                        _view.ShowWindowInFront();
                        RegisterFlow.Load(RegisterFlow.LoadOn.ScanCompleted, "DriverScreen", LastClickedDriver);
                    }
                }
                else
                {
                    // A licensed click still stops here when another update is running.
                    // IsDriverUpdateAllowed has already told the user by then.
                    if (!IsDriverUpdateAllowed())
                    {
                        return;
                    }
                    _view.ShowWindowInFront();
                    UpdateDrivers.GetInstance().StartDriverUpdate(deviceName, category);
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemScan.UpdateDriverClicked");
            }
        }

        /// <summary>
        /// Parses the category with Enum.Parse, which accepts the enum name or its numeric text,
        /// unlike the numeric-only conversion in the other click handlers. The order matters: the
        /// driver is ignored first, then Load redraws so lists and counts drop it, then the next
        /// candidate is selected.
        /// </summary>
        public static void IgnoreDriverClicked(string deviceName, string category, bool allowEventPropagation = true)
        {
            DriverCategory driverCategory = (DriverCategory)Enum.Parse(typeof(DriverCategory), category);
            Driver driverToBeIgnored = _scanner.DetectedDrivers[driverCategory].Find(delegate (Driver driver) { return driver.Name == deviceName; });
            _scanner.IgnoreDriver(driverToBeIgnored);
            Load();
            // Load has already auto-selected a driver through SetDriversCategorySection. This
            // second select replaces that choice with the neighbour of the ignored driver.
            AutoSelectDriverInDriversView(GetNextUpdatableDriverAfter(driverToBeIgnored));
            if (DriverIgnored != null)
            {
                if (allowEventPropagation)
                {
                    DriverIgnored(driverToBeIgnored);
                }
            }
        }

        /// <summary>
        /// Flattens all detected drivers in dictionary enumeration order. It then searches forward
        /// from the ignored driver and wraps around to the start. Example: [A missing, B target, C
        /// up to date, D out of date] becomes [A, B, D], index 1, so D is returned; without D it
        /// wraps to A. It returns null when only the target remains.
        /// </summary>
        private static Driver GetNextUpdatableDriverAfter(Driver driverToBeIgnored)
        {
            List<Driver> copyOfAllDrivers = new List<Driver>();
            foreach (KeyValuePair<DriverCategory, List<Driver>> keyValue in _scanner.DetectedDrivers)
            {
                copyOfAllDrivers.AddRange(keyValue.Value);
            }
            // Keeps the target even though it is now ignored, so its position anchors the search.
            // All other ignored or up-to-date drivers are dropped.
            copyOfAllDrivers.RemoveAll(driver => driver != driverToBeIgnored && (driver.Ignore || driver.ScanState == DriverScanState.UpToDate));
            int index = copyOfAllDrivers.FindIndex(driver => driver == driverToBeIgnored);
            for (int i = index + 1; i < copyOfAllDrivers.Count; i++)
            {
                if (copyOfAllDrivers[i].ScanState != DriverScanState.UpToDate)
                {
                    return copyOfAllDrivers[i];
                }
            }
            for (int i = 0; i < index; i++)
            {
                if (copyOfAllDrivers[i].ScanState != DriverScanState.UpToDate)
                {
                    return copyOfAllDrivers[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Only one update may run at a time. The first translated line carries {0}, which is
        /// filled with the name of the driver under update before the box is shown.
        /// </summary>
        private static bool IsDriverUpdateAllowed()
        {
            if (_scanner.ScannerStatus == ScannerStatus.Updating)
            {
                MessageBox.Show(string.Format(Language.translate.getLangString("Driver Whiz is busy updating your {0} device.",LanguageCode) + Environment.NewLine +
                    Language.translate.getLangString("Please wait for it to complete before performing a second update.",LanguageCode),
                    UpdateDrivers.GetInstance().DriverUnderUpdate.Name), "Driver Whiz");
                return false;
            }
            return true;
        }

        private static void SetSystemInfoSection()
        {
            // Both fields receive the same value: the scanner's system image if one is set,
            // otherwise its landing page image.
            SystemInfo.FriendlySystemInfo.ImagePath = !string.IsNullOrEmpty(_scanner.SystemImagePath) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath;
            SystemInfo.FriendlySystemInfo.LandingImagePath = !string.IsNullOrEmpty(_scanner.SystemImagePath) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath;
            string message = JsonConvert.SerializeObject(SystemInfo.FriendlySystemInfo);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, SystemInfoModel, SetMethod, message);
        }

        private static void SetDriversCategorySection()
        {
            // IsSemBuild is true when any detected driver, ignored or not, has a landing image
            // path.
            string message = JsonConvert.SerializeObject(new DriverCategoriesData
            {
                DriverCategories = CategoriesWithDrivers,
                IsSemBuild = GetLandingPageDriver() != null
            });
            _view.InvokeObjectMethodOnIFrameDomain(Domain, DriversCategoryModel, SetMethod, message);
            // After the category list is replaced, a driver is selected again so the page always
            // has a current selection after a redraw.
            AutoSelectDriverInDriversView(DetermineWhatDriverToAutoselect());
        }

        private static void SetScanSummarySection()
        {
            // The counts are computed first but thrown away in the two placeholder cases below.
            ScanSummaryData scanSummaryData = GetDriversPerState();

            // A full-system fix or pause shows "..." placeholders. A single-device fix falls
            // through and shows real counts.
            if ((_scanner.ScannerStatus == ScannerStatus.Fixing ||
                _scanner.ScannerStatus == ScannerStatus.Paused)
                && !_scanner.IsSingleDeviceScan)
            {
                SetDefaultScanSummarySection();
                return;
            }
            if (_scanner.ScannerStatus == ScannerStatus.Scanning)
            {
                SetDefaultScanSummarySection();
                return;
            }
            string message = JsonConvert.SerializeObject(scanSummaryData);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ScanSummaryModel, SetMethod, message);
        }


        private static void SetProgressSection(int progress)
        {
            ScanSummaryData scanSummaryData = GetDriversPerState();
            // Unfixed is missing plus out-of-date; for example "3" and "2" give "5". The count
            // strings go through Convert.ToInt16, so a count above 32767 throws OverflowException.
            int driversFound = Convert.ToInt16(scanSummaryData.Missing) + Convert.ToInt16(scanSummaryData.OutOfDate);

            ScannerStatus scannerState = GetScannerState();
            string message = JsonConvert.SerializeObject(new ProgressData
            {
                State = scannerState,
                IsRegistered = _license.Status == LicenseStatus.Valid,
                PpiOrSemType = GetLandingPageDriver() != null ? "SEM" : "PPI",
                Drivers = new ScannedDriversData
                {
                    Unfixed = driversFound.ToString(),
                    Fixed = scanSummaryData.UpToDate
                },
                Progress = progress,
                LicenseType = _license.Type.ToString(),
                keyValue = _license.Value.ToString()
            });
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, SetMethod, message);
            // Records the status actually sent, which GetScannerState compares against on the next
            // refresh.
            _previousScannerStatus = scannerState;
        }

        /// <summary>
        /// Keeps only categories with at least one non-ignored driver, and ignored drivers are left
        /// out of each Drivers list. Example: a category with two drivers, one ignored, is listed
        /// with one driver. A category whose drivers are all ignored is omitted. A null or empty
        /// dictionary yields the full default list instead.
        /// </summary>
        private static List<DriverData> CreateDriversCategoriesList()
        {
            List<DriverData> driversCategories = new List<DriverData>();
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> keyValue in _scanner.DetectedDrivers)
                {
                    if (keyValue.Value.FindAll(driver => driver.Ignore == false).Count > 0)
                    {
                        DriverData driverData = new DriverData
                        {
                            Name = DriversCategories.ContainsKey(keyValue.Key) ? DriversCategories[keyValue.Key] :  keyValue.Key.ToString(),
                            Category = keyValue.Key,
                            State = GetLowestStateFromList(keyValue.Value),   //sets category state based on the states in its driver list
                            Drivers = keyValue.Value.FindAll(driver => driver.Ignore == false)
                        };
                        driversCategories.Add(driverData);
                    }
                }
            }
            else
            {
                driversCategories = GetDefaultDriverCategories();
            }
            return driversCategories;
        }

        /// <summary>
        /// Default entries take their state from the scanner: Fixing gives Waiting, Paused gives
        /// Fixing, and any other status gives Unknown. Entries come in the value order returned by
        /// Enum.GetValues, each with an empty driver list.
        /// </summary>
        private static List<DriverData> GetDefaultDriverCategories()
        {
            List<DriverData> driversCategories = new List<DriverData>();
            DriverScanState defaultScanState = _scanner.ScannerStatus == ScannerStatus.Fixing ? DriverScanState.Waiting : DriverScanState.Unknown;
            switch (_scanner.ScannerStatus)
            {
                case ScannerStatus.Fixing:
                    defaultScanState = DriverScanState.Waiting;
                    break;

                case ScannerStatus.Paused:
                    defaultScanState = DriverScanState.Fixing;
                    break;

                default:
                    defaultScanState = DriverScanState.Unknown;
                    break;
            }
            // Aliases share a value, so each value is taken once.
            IEnumerable<DriverCategory> driverCategories = Enum.GetValues(typeof(DriverCategory)).Cast<DriverCategory>().Distinct();
            foreach (DriverCategory category in driverCategories)
            {
                DriverData data = new DriverData
                {
                    Name = DriversCategories.ContainsKey(category) ? DriversCategories[category] : category.ToString(),
                    Category = category,
                    State = defaultScanState,
                    Drivers = new List<Driver>()
                };
                driversCategories.Add(data);
            }
            return driversCategories;
        }

        /// <summary>
        /// During a single-device fix, it returns the status last sent rather than the scanner's
        /// status. A with-errors result stays shown when the scanner then reports success. Any
        /// other status once sent clears that hold, because _previousScannerStatus is overwritten.
        /// </summary>
        private static ScannerStatus GetScannerState()
        {
            if (IsScanningUsbDevice)
            {
                return _previousScannerStatus;
            }
            else if (_previousScannerStatus == ScannerStatus.FixingCompletedWithErrors && _scanner.ScannerStatus == ScannerStatus.FixingCompletedSuccessfully)
            {
                return ScannerStatus.FixingCompletedWithErrors;
            }
            return _scanner.ScannerStatus;
        }

        /// <summary>
        /// Returns the first DriverScanState, in the value order given by Enum.GetValues, that any
        /// non-ignored driver in the list has. The enum's numeric order therefore decides which
        /// state a mixed category shows. The result is Unknown when no non-ignored driver matches
        /// any state.
        /// </summary>
        private static DriverScanState GetLowestStateFromList(List<Driver> category)
        {
            //This is a temporary fix as the Scanner instantaneously turns into Fixing state. 
            if (_scanner.ScannerStatus == ScannerStatus.Fixing)
            {
                return DriverScanState.Waiting;
            }

            Array driverStates = Enum.GetValues(typeof(DriverScanState));
            foreach (DriverScanState state in driverStates)
            {
                if (category.FindAll(driver => driver.Ignore == false).Find(driver => driver.ScanState == state) != null)
                {
                    return state;
                }
            }
            return DriverScanState.Unknown;
        }

        /// <summary>
        /// Priority runs from the driver under update, to the last clicked driver, to the first
        /// driver with a landing image, to the first missing or out-of-date driver. All candidates
        /// are looked up before the choice is made.
        /// </summary>
        public static Driver DetermineWhatDriverToAutoselect()
        {
            Driver driverUnderUpdate = UpdateDrivers.GetInstance().DriverUnderUpdate;
            Driver outOfDateOrMissingDriver = GetFirstOutOfDateOrMissingDriver();
            Driver landingPageDriver = GetLandingPageDriver();
            if (driverUnderUpdate != null)
            {
                return driverUnderUpdate;
            }
            else if (LastClickedDriver != null)
            {
                return LastClickedDriver;
            }
            else if (landingPageDriver != null)
            {
                // Picking the landing page driver also stores it as the last clicked driver, so
                // later redraws keep it selected. The scanner's landing image path is copied onto
                // the driver when one is set.
                LastClickedDriver = landingPageDriver;
                if (!string.IsNullOrEmpty(_scanner.LandingPageImagePath))
                {
                    landingPageDriver.ImagePath = _scanner.LandingPageImagePath;
                }
                return landingPageDriver;
            }
            else
            {
                return outOfDateOrMissingDriver;
            }
        }

        /// <summary>
        /// Walks categories and drivers in dictionary enumeration order. Returns the first
        /// non-ignored driver that is missing or out of date, or null if there is none.
        /// </summary>
        private static Driver GetFirstOutOfDateOrMissingDriver()
        {
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> keyValue in _scanner.DetectedDrivers)
                {
                    foreach (Driver driver in keyValue.Value)
                    {
                        if (driver.Ignore == false)
                        {
                            if (driver.ScanState == DriverScanState.Missing || driver.ScanState == DriverScanState.OutOfDate)
                            {
                                return driver;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Does not skip ignored drivers. A null result makes IsSemBuild false and PpiOrSemType
        /// "PPI".
        /// </summary>
        public static Driver GetLandingPageDriver()
        {
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> keyValue in _scanner.DetectedDrivers)
                {
                    foreach (Driver driver in keyValue.Value)
                    {
                        if (!string.IsNullOrEmpty(driver.LandingImagePath))
                        {
                            return driver;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null driver serializes to the JSON text null, which is still sent to the page's
        /// selectDriver method.
        /// </summary>
        private static void AutoSelectDriverInDriversView(Driver driver)
        {
            string message = JsonConvert.SerializeObject(driver);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, DriversCategoryModel, DriverSelectMethod, message);
        }

        /// <summary>
        /// Sends the raw scanner status instead of GetScannerState, so the placeholder summary is
        /// never held or overridden.
        /// </summary>
        private static void SetDefaultScanSummarySection()
        {
            string message = JsonConvert.SerializeObject(new ScanSummaryData
            {
                Missing = "...",
                OutOfDate = "...",
                UpToDate = "...",
                ScannerState = _scanner.ScannerStatus
            });
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ScanSummaryModel, SetMethod, message);
        }

        /// <summary>
        /// Counts only non-ignored drivers in the Missing, OutOfDate and UpToDate states, so
        /// drivers in other states appear in no total. The counts are returned as decimal strings,
        /// which lets the placeholder "..." use the same fields.
        /// </summary>
        public static ScanSummaryData GetDriversPerState()
        {
            int numberOfMissingDrivers = 0;
            int numberOfOutOfDateDrivers = 0;
            int numberOfUpToDateDrivers = 0;
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> keyValue in _scanner.DetectedDrivers)
                {
                    foreach (Driver driver in keyValue.Value)
                    {
                        if (driver.Ignore == true)
                        {
                            continue;
                        }
                        switch (driver.ScanState)
                        {
                            case DriverScanState.Missing:
                                numberOfMissingDrivers++;
                                break;

                            case DriverScanState.OutOfDate:
                                numberOfOutOfDateDrivers++;
                                break;

                            case DriverScanState.UpToDate:
                                numberOfUpToDateDrivers++;
                                break;
                        }
                    }
                }
            }
            return new ScanSummaryData
            {
                Missing = numberOfMissingDrivers.ToString(),
                OutOfDate = numberOfOutOfDateDrivers.ToString(),
                UpToDate = numberOfUpToDateDrivers.ToString(),
                ScannerState = GetScannerState()
            };
        }

        public static void StartProgressAnimation()
        {
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, StartProgressBar, "");
        }

        public static void StopProgressAnimation()
        {
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, StopProgressBar, "");
        }

        /// <summary>
        /// Stops the progress animation while the modal box is open and restarts it afterwards,
        /// whatever button was chosen.
        /// </summary>
        public static DialogResult ShowMessageBox(string message, string title, MessageBoxButtons messageBoxButtons)
        {
            StopProgressAnimation();
            DialogResult dialogResult = MessageBox.Show(message, title, messageBoxButtons);
            StartProgressAnimation();
            return dialogResult;
        }

        /// <summary>
        /// The explicit values fix each button's number. Renumbering them changes which case in
        /// PageClicked a given number reaches.
        /// </summary>
        public enum Buttons
        {
            Stop = 1,
            Scan = 2,
            Pause = 3,
            Resume = 4,
            UpdateDrivers = 5,
            RegisterNow = 6,
            Rescan = 7
        }

        /// <summary>
        /// Only the two toaster values take the separate registration branch in
        /// UpdateDriverClicked. Other is the default.
        /// </summary>
        public enum UpdateClickSource
        {
            Toaster2, Toaster3, Other
        }

        public class ScanSummaryData
        {
            public string Missing;
            public string OutOfDate;
            public string UpToDate;
            public ScannerStatus ScannerState;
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
        /// Json.NET uses member names as JSON keys, so the page receives keyValue in lower camel
        /// case beside the other PascalCase keys.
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

        /// <summary>
        /// Drivers starts as an empty list. Both places in this class that build a DriverData
        /// assign it explicitly.
        /// </summary>
        public class DriverData
        {
            public DriverCategory Category;
            public string Name;
            public DriverScanState State;
            public List<Driver> Drivers = new List<Driver>();
        }
    }
}
