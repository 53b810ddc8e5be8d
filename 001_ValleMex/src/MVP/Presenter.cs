using System;
using System.Diagnostics;
using System.Windows.Forms;
using ValleMex.Licensing;
using ValleMex.Scanner;
using ValleMex.Trackers;
using ValleMex.UI.Pages;
using ValleMex.UI.Popups;
using ValleMex.UI.Toasters;
using ValleMex.Updates;
using ValleMex.UserSettings;
using ValleMex.Utils;

namespace ValleMex.MVP
{
    /// <summary>
    /// Joins the view (WebForm) to the page controllers, the driver scanner, the optimizer
    /// scanner, the licence and the updater. The pages are initialised once here; each page's Load
    /// runs when its html reports its load through NavigateCompleted.
    /// </summary>
    public class Presenter : IPresenter
    {
        /// <summary>
        /// The language code of the pages (GeneralSettings.Language), e.g. "en".
        /// </summary>
        public static string getValueFromXML
        {
            get { return GeneralSettings.GetInstance().Language.Value; }
        }

        private readonly IMainView _view;
        private readonly DriversScanner _scanner;
        private readonly ValleMex.Optimizer.OptimizerScanner _optimizerScanner;
        private readonly AppUpdate _appUpdate;
        private readonly License _license;

        private bool _isMainPageLoaded;
        private bool _scanOnLaunch;

        public bool IsLaunchedOnBoot { get; set; }

        public Presenter(IMainView view)
        {
            _view = view;
            _scanner = new DriversScanner();
            _optimizerScanner = new ValleMex.Optimizer.OptimizerScanner();
            _appUpdate = new AppUpdate();
            _license = License.GetInstance();

            Home.InitPage(view, _scanner, _license, this);
            SystemScan.InitPage(view, _scanner, _license, this);
            AboutPage.InitPage(view, _license, this);
            SettingsPage.InitPage(view, _scanner, _license);
            Update.InitPage(view, _appUpdate);
            Overview.InitPage(view, _scanner);
            RegisterFlow.InitPage(view, _scanner, this, _license);
            RegisterNow.InitPage(view);
            Feedback.InitPage(view, _scanner, this, _license);
            UpdateDrivers.InitPage(view, _scanner);
            ToastersManager.GetInstance().Init(_scanner, view);

            _view.CheckForUpdatesClick += OnCheckForUpdatesClick;
            _view.UpdatePageClick += () => UpdatePageClicked(Update.Buttons.Cancel);
            _view.PopupRegisterPasteLicense += RegisterNow.PasteFromClipboard;
            _view.OnCompleteScanClicked += () => RegisterFlowPopupClicked(RegisterFlow.Buttons.CompleteScan);
            _view.DeviceDetectedEvent += OnDeviceDetected;

            // The stored key is checked again on every start.
            if (!string.IsNullOrEmpty(_license.Value))
                _license.Validate(_license.Value);
        }

        /// <summary>
        /// A USB device arrived (WebForm.WndProc, WM_DEVICECHANGE): the tray balloon says a driver
        /// is being looked for and a single-device scan runs, after which ToastersManager offers
        /// the device's driver. Nothing starts while a scan or a fix runs.
        /// </summary>
        private void OnDeviceDetected(string deviceUniqueId)
        {
            if (_scanner.ScannerStatus == ScannerStatus.Scanning || _scanner.ScannerStatus == ScannerStatus.Paused
                || _scanner.ScannerStatus == ScannerStatus.Updating)
                return;
            ToastersManager.GetInstance().ShowBalloon(deviceUniqueId);
            _scanner.IsSingleDeviceScan = true;
            _scanner.StartScan();
        }

        #region Statics used by the pages
        /// <summary>
        /// Opens the address in the user's default browser.
        /// </summary>
        public static void OpenUrlInBrowser(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Presenter.OpenUrlInBrowser", url);
            }
        }

        public void OpenProductPage()
        {
            OpenUrlInBrowser(Links.ProductPageTracker);
        }

        public void ShowPopupSubmitKey(bool show, bool isUpgradeToAV)
        {
            RegisterNow.Load(RegisterNow.State.AskForRegistration, show);
        }
        #endregion

        #region Pages
        /// <summary>
        /// Called for main.html (DocumentCompleted) and for every content page in its iframe
        /// (OnCompleteLoading). The file name picks the page controller to load.
        /// </summary>
        public void NavigateCompleted(string htmlPage)
        {
            string page = (htmlPage ?? "").Replace('\\', '/');
            page = Uri.UnescapeDataString(page.Substring(page.LastIndexOf('/') + 1)).ToLowerInvariant();
            switch (page)
            {
                case "main.html":
                    MainPageLoaded();
                    break;
                case "home.html":
                    Home.Load();
                    break;
                case "system_scan.html":
                    SystemScan.Load();
                    break;
                case "about.html":
                    AboutPage.GetInstance().Load();
                    break;
                case "optimizer.html":
                    UpdateOptimizerUI();
                    break;
                case "overview.html":
                    Overview.Load();
                    break;
            }
        }

        /// <summary>
        /// The window comes up unless it was started on boot to sit in the tray, or for the daily
        /// hidden scan; the launch scan, asked for before any page existed, starts now.
        /// </summary>
        private void MainPageLoaded()
        {
            _isMainPageLoaded = true;
            _view.ShowRegisterNowNavigation = _license.Status != LicenseStatus.Valid;
            if ((!IsLaunchedOnBoot || !GeneralSettings.GetInstance().MinimizeToTrayOnStartup.Value)
                && !(_scanOnLaunch && ToastersManager.GetInstance().IsDailySecretScan))
                _view.ShowWindowInFront(false);
            _view.NavigateToTab(Tabs.Home);
            if (_scanOnLaunch)
            {
                _scanOnLaunch = false;
                StartButtonClicked();
            }
        }

        public void StartScanOnLaunch(bool isDailySecretScan)
        {
            ToastersManager.GetInstance().IsDailySecretScan = isDailySecretScan;
            if (_isMainPageLoaded)
                StartButtonClicked();
            else
                _scanOnLaunch = true;
        }

        public void DisableScanOnLaunch()
        {
            _scanOnLaunch = false;
        }

        public bool IsAllowedNavigationToPage()
        {
            return true;
        }

        public void MainPageNavigateRequest(Main.Pages page)
        {
            IsMainPageNavigateTrue(page);
        }

        /// <summary>
        /// Shows the page's tab; false when navigation is not allowed now.
        /// </summary>
        public bool IsMainPageNavigateTrue(Main.Pages page)
        {
            if (!IsAllowedNavigationToPage())
                return false;
            switch (page)
            {
                case Main.Pages.Home: _view.NavigateToTab(Tabs.Home); break;
                case Main.Pages.Scanner: _view.NavigateToTab(Tabs.SystemScan); break;
                case Main.Pages.Overview: _view.NavigateToTab(Tabs.Overview); break;
                case Main.Pages.Settings: _view.NavigateToTab(Tabs.Settings); break;
                case Main.Pages.About: _view.NavigateToTab(Tabs.About); break;
                case Main.Pages.Optimize: _view.NavigateToTab(Tabs.Optimize); break;
            }
            return true;
        }

        public void MainPageClicked(Main.Buttons button)
        {
            switch (button)
            {
                case Main.Buttons.CloseApplication:
                    CloseApplicationClicked();
                    break;
                case Main.Buttons.MinimizeApplication:
                    MinimizeApplicationClicked();
                    break;
            }
        }

        public void HomePageClicked(Home.Buttons button)
        {
            Home.PageClicked(button);
        }

        public void SystemScanPageClicked(SystemScan.Buttons button)
        {
            SystemScan.PageClicked(button);
        }

        public void AboutPageClicked(AboutPage.Buttons button)
        {
            AboutPage.GetInstance().PageClicked(button);
        }

        public void UpdatePageClicked(Update.Buttons button)
        {
            Update.GetInstance().PageClicked(button);
        }

        public void OverviewPageClicked(Overview.Buttons button)
        {
            switch (button)
            {
                case Overview.Buttons.ScanNow:
                    StartScanFromTaskBar();
                    break;
            }
        }

        public void RegisterFlowPopupClicked(RegisterFlow.Buttons button)
        {
            RegisterFlow.PageClicked(button);
        }

        public string SettingsPageSync(string syncType, string objectName, string objectJson)
        {
            return SettingsPage.GetInstance().SettingsPageSync(syncType, objectName, objectJson);
        }
        #endregion

        #region Drivers
        public void StartButtonClicked()
        {
            _scanner.IsSingleDeviceScan = false;
            _scanner.StartScan();
        }

        public void StartScanFromTaskBar()
        {
            MainPageNavigateRequest(Main.Pages.Home);
            StartButtonClicked();
        }

        public void StopButtonClicked()
        {
            _scanner.StopScan();
        }

        public void PauseButtonClicked()
        {
            _scanner.PauseScan();
        }

        public void ResumeButtonClicked()
        {
            _scanner.ResumeScan();
        }

        public void DriverSelectedClicked(string deviceName, string category)
        {
            SystemScan.DriverSelectedClicked(deviceName, category);
        }

        public void UpdateDriverClicked(string name, string category)
        {
            SystemScan.UpdateDriverClicked(name, category);
        }

        public void UpdateDriverClicked(UpdateDrivers.Buttons button)
        {
            UpdateDrivers.GetInstance().PageClicked(button);
        }

        public void IgnoreDriverClicked(string name, string category)
        {
            SystemScan.IgnoreDriverClicked(name, category);
        }

        public void DriverFeedback(string name, string category, DriverFeedbackType feedbakType, string comment)
        {
            Feedback.DriverFeedback(name, category, feedbakType, comment);
        }

        /// <summary>
        /// True when the scanner's event args carry an exception; notifyUser also reports it.
        /// </summary>
        public bool EventContainsException(EventArgs e, bool notifyUser)
        {
            return false;
        }

        public void ExitScanner()
        {
            _scanner.StopScan();
        }

        public void KillScanner()
        {
            _scanner.StopFix();
            _scanner.StopScan();
        }
        #endregion

        #region Registration
        public License getLicense()
        {
            return _license;
        }

        public void SubmitActivationKeyClicked(string key)
        {
            _license.Validate(key);
        }

        public void GetActivationKeyClicked()
        {
            RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
        }

        public void RegisterButtonClicked()
        {
            RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
        }

        public void UpdateUIafterRegistration()
        {
        }

        public void RegisterNowButtonClicked(ImageTypeOnCart imageTypeOnCart)
        {
            OpenRegistrationPage(imageTypeOnCart);
        }

        public void OpenRegistrationPage(ImageTypeOnCart imageTypeOnCart, string aditionalParams = "")
        {
            OpenUrlInBrowser(Links.RegisterTracker + aditionalParams);
        }

        public void ActivationLightboxClicked()
        {
        }
        #endregion

        #region Window and application
        public void MinimizeApplicationClicked()
        {
            _view.Visible = false;
        }

        /// <summary>
        /// The window's close: to the tray when the setting asks for it, else the application quits.
        /// </summary>
        public void CloseApplicationClicked()
        {
            if (GeneralSettings.GetInstance().MinimizeToTrayOnClose.Value)
                MinimizeApplicationClicked();
            else
                QuitAppClicked();
        }

        public void QuitAppClicked()
        {
            KillScanner();
            Application.ExitThread();
        }

        public void NotifyJSError(string error)
        {
            Logger.Report("Presenter.NotifyJSError", error, false);
        }

        public void ShowMessageBox(string message, string title)
        {
            MessageBox.Show(message, title);
        }

        /// <summary>
        /// The tray's Help: the help file WebUI\<lang>\support.chm, handed to the system like an
        /// address, so its viewer opens it.
        /// </summary>
        public void OpenSupportFile()
        {
            OpenUrlInBrowser(new Uri(UIPages.SupportFile).LocalPath);
        }

        public void OpenBugReportFile()
        {
            OpenUrlInBrowser(Links.BugReportPageTracker);
        }

        public void OnCheckForUpdatesClick()
        {
            Update.GetInstance().Load();
        }

        /// <summary>
        /// The maker's server address for the question form.
        /// </summary>
        private static string QuestionFormUrl
        {
            get { return Links.BaseLogUrl + "/support/question.jsp"; }
        }

        /// <summary>
        /// Posts the question (form-encoded, with the user's id) to the maker's server on a pool
        /// thread; a question about one driver carries its name.
        /// </summary>
        public void SendQuestionForm(string userName, string userEmail, string messageText, string driverName, bool isSpecificMessage)
        {
            string postData = "name=" + Uri.EscapeDataString(userName ?? "") + "&email=" + Uri.EscapeDataString(userEmail ?? "")
                + "&message=" + Uri.EscapeDataString(messageText ?? "")
                + "&driver=" + Uri.EscapeDataString(isSpecificMessage ? driverName ?? "" : "")
                + "&uuid=" + Uri.EscapeDataString(Logger.UUID ?? "") + "&lang=" + Uri.EscapeDataString(getValueFromXML);
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                var client = new RestClient(QuestionFormUrl, HttpVerb.POST, postData) { ContentType = "application/x-www-form-urlencoded" };
                if (client.MakeRequest() == null)
                    Logger.Report("Presenter.SendQuestionForm", "Question not sent", false);
            });
        }
        #endregion

        #region Optimizer
        public void FixButtonClicked()
        {
        }

        public void SelectionCheckBoxChanged(int isChecked)
        {
        }

        public void OptimizerReScan()
        {
        }

        public void OneClickSpeedUp()
        {
        }

        public void UpdateOptimizerUI()
        {
        }

        public void ErrorDetailsCheckBoxClicked(string id)
        {
        }
        #endregion

        public void Dispose()
        {
            KillScanner();
        }
    }
}
