/*
 * Shows the registration popup to users without a valid license, either after a scan finishes or
 * when Load is called with ApplicationQuit, and handles the popup's buttons. InitPage stores the
 * view, scanner, presenter and license in static fields and subscribes to the scanner's
 * ScanCompleted event, so it must run before any other member. Load builds a
 * RegisterFlowViewDataModel, keeps it in a static field and sends it as JSON to the view's Popups
 * domain. PageClicked later reads that saved model to choose the image type it passes to the
 * presenter.
 */
using System;
using ValleMex.MVP;
using ValleMex.Scanner;
using ValleMex.Trackers;
using ValleMex.UI.Pages;
using ValleMex.Utils;
using Newtonsoft.Json;


namespace ValleMex.UI.Popups
{
    public class RegisterFlow
    {
        public enum LoadOn
        {
            ScanCompleted = 0,
            ApplicationQuit = 1
        };

        public enum States
        {
            OnQuitScanCompleteDriversFound =0,
            OnQuitScanCompleteDriversNotFound = 1,
            OnQuitScanIncomplete = 2,
            OnScanEndDriversFound = 3,
            OnScanEndDriversNotFound = 4,
        }

        public enum Buttons
        {
            QuitApp,
            CompleteScan,
            UpdateDrivers,
            EnterLicenseKey,
            Register,

            Cancel,
             MicrosoftArea,
            DriverDetails,
        }

        /// <summary>
        /// Stays true until the first ScanCompleted event that carries no exception has been
        /// handled; while it is true, DetermineWhatDriverToShowInLightBox can return null.
        /// </summary>
        static bool _isFirstScanCompleteAfterLaunch = true;
        private static IMainView _view;
        private static DriversScanner _scanner;
        private static IPresenter _presenter;
        private static Licensing.ILicense _license;
        private const string Domain = "Popups";
        private const string RegistrationFlowModel = "RegistrationFlowModel";
        private const string SetMethod = "set";
        private const string HideMethod = "hide";
        private static RegisterFlowViewDataModel _viewDataModel;

        public class RegisterFlowViewDataModel
        {
            public States State;
            public SystemScan.ScanSummaryData ScanSummary;
            public bool IsOnQuit;
            public string DisplayName;
            public string ScanType;
            public string ImagePath;
        }

        /// <summary>
        /// Each call adds another ScanCompleted subscription, so calling this twice runs the
        /// handler twice for each scan completion.
        /// </summary>
        public static void InitPage(IMainView view, DriversScanner scanner, Presenter presenter, Licensing.ILicense license)
        {
            _view = view;
            _scanner = scanner;
            _presenter = presenter;
            _license = license;

            _scanner.ScanCompleted += OnScanCompleteEventHandler;
        }

       


        private static void OnScanCompleteEventHandler(object sender, EventArgs e)
        {
            // When the presenter reports that the event holds an exception, nothing is shown and
            // the first-scan flag also stays set.
            if(_presenter.EventContainsException(e, false))
            {
                return;
            }
            // The popup appears only while the license status is anything other than Valid, and
            // the scan type is passed empty from here.
            if (_license.Status != Licensing.LicenseStatus.Valid)
            {
                Load(LoadOn.ScanCompleted, "",  DetermineWhatDriverToShowInLightBox());
            }
            // Cleared whatever the license status, so later scans go straight to the autoselected
            // driver.
            _isFirstScanCompleteAfterLaunch = false;
        }

        /// <summary>
        /// Returns null only on the first scan after launch when no landing page driver exists;
        /// Load then shows the system type name and the system image instead of a device.
        /// </summary>
        private static Scanner.Driver DetermineWhatDriverToShowInLightBox()
        {
            if (_isFirstScanCompleteAfterLaunch && SystemScan.GetLandingPageDriver() == null)
            {
                return null;
            }
            return SystemScan.DetermineWhatDriverToAutoselect();
        }

        public static void Load(LoadOn typeOfLoad, string scanType, Scanner.Driver driver = null)
        {
            // Quitting pauses a running scan rather than stopping it, so Cancel can resume it and
            // CompleteScan takes its paused branch.
            if (typeOfLoad == LoadOn.ApplicationQuit)
            {
                if (_scanner.ScannerStatus == ScannerStatus.Running)
                {
                    _scanner.PauseScan();
                }
            }

            var scanSummary = Overview.GetScanSummary();
            // Image fallback, for example: with no driver and an empty SystemImagePath, the
            // landing page image is used; with a driver that lacks LandingImagePath, its ImagePath
            // is used. State is derived from the same summary that is shown to the user.
            _viewDataModel = new RegisterFlowViewDataModel
            {
                ScanSummary = scanSummary,
                ScanType = scanType,
                IsOnQuit = typeOfLoad == LoadOn.ApplicationQuit,
                State = GetCurrentState(typeOfLoad, scanSummary),
                DisplayName = driver == null ? SystemInfo.FriendlySystemInfo.SystemType : driver.Name,
                ImagePath = driver == null ? (!string.IsNullOrEmpty(_scanner.SystemImagePath) ?  _scanner.SystemImagePath : _scanner.LandingPageImagePath) 
                    : (!string.IsNullOrEmpty(driver.LandingImagePath) ? driver.LandingImagePath : driver.ImagePath)

            };
            // The serialized model goes to the set method of RegistrationFlowModel, and the static
            // copy stays behind for PageClicked.
            _view.InvokeObjectMethodOnDomain(Domain, RegistrationFlowModel, SetMethod, JsonConvert.SerializeObject(_viewDataModel));
        }

        public static void Hide()
        {
            _view.InvokeObjectMethodOnDomain(Domain, RegistrationFlowModel, HideMethod, null);
        }

        public static void PageClicked(Buttons button)
        {
            // Every exception in a button action is logged and swallowed; if Load has not run yet,
            // _viewDataModel is null and the Register branch ends up here too.
            try
            {

                switch (button)
                {
                    case Buttons.CompleteScan:
                        // A paused scan resumes and one that is neither paused nor completed
                        // starts with StartScan; both go to Home, while a completed scan makes the
                        // button do nothing.
                        if (_scanner.ScannerStatus == ScannerStatus.Paused)
                        {
                            _scanner.ResumeScan();
                            _presenter.MainPageNavigateRequest(UI.Pages.Main.Pages.Home);
                        }
                        else if(_scanner.ScannerStatus != ScannerStatus.Completed)
                        {
                            _scanner.StartScan();
                            _presenter.MainPageNavigateRequest(UI.Pages.Main.Pages.Home);
                        }
                        break;
                    case Buttons.Cancel:
                        // Resumes the scan that a quit-time Load paused, and leaves completed or
                        // never-started scans alone.
                        if(_scanner.ScannerStatus != ScannerStatus.Completed && _scanner.ScannerStatus != ScannerStatus.NotStarted)
                        {
                            _scanner.ResumeScan();
                        }
                        break;
                    case Buttons.QuitApp:
                        _scanner.StopScan();


                        // The status is read after StopScan, so the tracker chosen reflects
                        // whatever state stopping leaves the scanner in.
                        if (_scanner.ScannerStatus == ScannerStatus.Completed)
                        {
                            Logger.Report_Custom("Quit Application - Scan Complete", Links.QuitTracker);
                        }
                        else
                        {
                            Logger.Report_Custom("Quit Application - Scan Incomplete", Links.IncompleteScanTracker);
                        }
                        _presenter.QuitAppClicked();
                        break;
                    case Buttons.UpdateDrivers:
                        case Buttons.Register:
                        
                        Logger.Report_Custom("Fix button clicked", Links.RepairTracker);
                        // The shown item counts as the system when its DisplayName equals the
                        // system type text, which is the name Load uses when no driver was passed.
                        var isSystemDisplayed = _viewDataModel.DisplayName == SystemInfo.FriendlySystemInfo.SystemType;
                        var isLandingPageDetected = SystemScan.GetLandingPageDriver() != null && SystemScan.GetLandingPageDriver().Name == _viewDataModel.DisplayName;

                        // Maps the two flags to one of four cart image types; for example, a
                        // landing page driver shown under its own name gives
                        // LandingPageDeviceImage.
                        if (isLandingPageDetected && isSystemDisplayed)
                        {
                            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.LandingPageSystemImage);    
                        }
                        else if (isLandingPageDetected)
                        {
                            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.LandingPageDeviceImage);
                        }
                        else if (isSystemDisplayed)
                        {
                            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
                        }
                        else
                        {
                            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.DeviceImage);
                        }

                        break;
                    case Buttons.EnterLicenseKey:
                        RegisterNow.Load(RegisterNow.State.AskForRegistration, true);
                        break;
                    case Buttons.MicrosoftArea:
                        Presenter.OpenUrlInBrowser(Links.MicrosoftLink);
                        break;
                    case Buttons.DriverDetails:
                        _presenter.MainPageNavigateRequest(UI.Pages.Main.Pages.Scanner);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "RegisterFlow.PageClicked");
            }
        }

        private static ScannerStatus GetScannerState()
        {
            return _scanner.ScannerStatus;
        }

        private static States GetCurrentState(LoadOn typeOfLoad, SystemScan.ScanSummaryData scanSummary)
        {
            // Starts as OnQuitScanIncomplete, so a load type not covered by the switch keeps that
            // state.
            var currentState = States.OnQuitScanIncomplete;
            switch (typeOfLoad)
            {
                case LoadOn.ApplicationQuit:
                    // On quit, an empty UpToDate value means the counts are not read at all and
                    // the scan counts as incomplete.
                    if (scanSummary.UpToDate == "")
                    {
                        currentState = States.OnQuitScanIncomplete;
                    }
                    else{
                    // Missing and OutOfDate are parsed as 16-bit numbers and summed; for example,
                    // "2" and "3" give 5, which is nonzero, so drivers were found.
                    var outdatedSum = Convert.ToInt16(scanSummary.Missing) + Convert.ToInt16(scanSummary.OutOfDate);
                        currentState = outdatedSum != 0 ? States.OnQuitScanCompleteDriversFound: States.OnQuitScanCompleteDriversNotFound;
                        }
                    break;

                case LoadOn.ScanCompleted:
                    var outdatedSum2 = Convert.ToInt16(scanSummary.Missing) + Convert.ToInt16(scanSummary.OutOfDate);
                    currentState = outdatedSum2 != 0 ? States.OnScanEndDriversFound: States.OnScanEndDriversNotFound;
        
                    break;
            }
            return currentState;
        }
    }
}
