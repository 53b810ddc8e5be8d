using System;
using System.Diagnostics;
using System.Threading;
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
        public static string LanguageCode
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
        // The content page shown in main.html's iframe: driver clicks go to its controller.
        private bool _isHomePageShown = true;

        public bool IsLaunchedOnBoot { get; set; }

        public Presenter(IMainView view)
        {
            _view = view;
            // The scanner's server and language come from the program's settings.
            DriversScanner.ServerAddress = Links.BaseLogUrl;
            DriversScanner.Selected_language = LanguageCode;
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
            // Home follows the scan by itself; the System Scan page is told here.
            _scanner.ScanStarted += (sender, e) => SystemScan.ChangeState(e);
            _scanner.ScanAborted += (sender, e) => SystemScan.ChangeState(e);
            _scanner.ScanCompleted += (sender, e) => SystemScan.ChangeState(e);
            _scanner.ScanProgressCallback += (sender, e) => SystemScan.SetScanProgress(e);
            _scanner.ScanStarted += (sender, e) => Logger.ScanStart();
            _scanner.ScanCompleted += (sender, e) => Logger.ScanEnd();

            _view.CheckForUpdatesClick += OnCheckForUpdatesClick;
            _view.UpdatePageClick += () => UpdatePageClicked(Update.Buttons.Cancel);
            _view.PopupRegisterPasteLicense += RegisterNow.PasteFromClipboard;
            _view.OnSettingsClick += OnSettingsClick;
            _optimizerScanner.ScanCompleted += OptimizerScanCompleted;
            _view.OnCompleteScanClicked += () => RegisterFlowPopupClicked(RegisterFlow.Buttons.CompleteScan);
            _view.DeviceDetectedEvent += OnDeviceDetected;

            // The stored key is checked again on every start.
            if (!string.IsNullOrEmpty(_license.Value))
                _license.Validate(_license.Value);
        }

        /// <summary>
        /// A settings_General_&lt;name&gt; checkbox was clicked: the general setting of that name
        /// flips and the box shows the stored value.
        /// </summary>
        private void OnSettingsClick(string name)
        {
            var setting = typeof(GeneralSettings).GetField(name)?.GetValue(GeneralSettings.GetInstance()) as Settings.PersistentBool;
            if (setting == null)
                return;
            setting.Value = !setting.Value;
            _view.SetSettingsCheckBox(name, setting.Value);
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
                // Under Mono (the stand-in for Windows here) the shell's URL handler is xdg-open.
                if (Type.GetType("Mono.Runtime") != null)
                    Process.Start("xdg-open", url);
                else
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
            if (show)
                RegisterNow.Load(RegisterNow.State.AskForRegistration, true);
            else
                _view.ShowPopupSubmitKey(false);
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
                    _isHomePageShown = true;
                    Home.Load();
                    break;
                case "system_scan.html":
                    _isHomePageShown = false;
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
            // The iframe starts on home.html, which has loaded by now: no second load.
            if (GeneralSettings.GetInstance().ShowActivateLightbox.Value && _license.Status != LicenseStatus.Valid)
                ShowPopupSubmitKey(true, false);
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

        /// <summary>
        /// False while a driver scan or fix runs (or is paused): the pages stay where they are.
        /// </summary>
        public bool IsAllowedNavigationToPage()
        {
            ScannerStatus status = _scanner.ScannerStatus;
            return status != ScannerStatus.Scanning && status != ScannerStatus.Paused && status != ScannerStatus.Fixing;
        }

        public void MainPageNavigateRequest(Main.Pages page)
        {
            TryNavigateMainPage(page);
        }

        /// <summary>
        /// Shows the page's tab; false when navigation is not allowed now.
        /// </summary>
        public bool TryNavigateMainPage(Main.Pages page)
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
            if (_isHomePageShown)
                Home.DriverSelectedClicked(deviceName, category);
            else
                SystemScan.DriverSelectedClicked(deviceName, category);
        }

        public void UpdateDriverClicked(string name, string category)
        {
            if (_isHomePageShown)
                Home.UpdateDriverClicked(name, category);
            else
                SystemScan.UpdateDriverClicked(name, category);
        }

        public void UpdateDriverClicked(UpdateDrivers.Buttons button)
        {
            UpdateDrivers.GetInstance().PageClicked(button);
        }

        public void IgnoreDriverClicked(string name, string category)
        {
            if (_isHomePageShown)
                Home.IgnoreDriverClicked(name, category);
            else
                SystemScan.IgnoreDriverClicked(name, category);
        }

        public void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment)
        {
            Feedback.DriverFeedback(name, category, feedbackType, comment);
        }

        /// <summary>
        /// True when the scanner's event args carry an exception; notifyUser also reports it.
        /// </summary>
        public bool EventContainsException(EventArgs e, bool notifyUser)
        {
            var completed = e as System.ComponentModel.AsyncCompletedEventArgs;
            if (completed == null || completed.Error == null)
                return false;
            // Reporting the error also tells the user when the connection is down (Notifier).
            if (notifyUser)
                Logger.Report_Error(completed.Error, "Presenter.EventContainsException");
            return true;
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

        /// <summary>
        /// The server checks the key on a worker thread while the popup shows its wait cursor; the
        /// answer is shown on the thread that clicked (the UI thread).
        /// </summary>
        public void SubmitActivationKeyClicked(string key)
        {
            var clickThread = SynchronizationContext.Current ?? new SynchronizationContext();
            RegisterNow.ShowWaitCursor(true);
            _license.Validate(key, true, isValid => clickThread.Post(state => ShowActivationResult(isValid), null));
        }

        private void ShowActivationResult(bool isValid)
        {
            RegisterNow.ShowWaitCursor(false);
            UpdateUIafterRegistration();
            if (isValid)
                RegisterNow.Load(_license.Type == LicenseType.FreeTrial ? RegisterNow.State.TrialRegistrationSuccesfull : RegisterNow.State.RegistrationSuccesfull, true);
            else
                ShowMessageBox(Language.translate.getLangString("The license key is not valid.", LanguageCode), Application.ProductName);
        }

        public void GetActivationKeyClicked()
        {
            RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
        }

        public void RegisterButtonClicked()
        {
            RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
        }

        /// <summary>
        /// The navigation and the scanner follow the licence's current status.
        /// </summary>
        public void UpdateUIafterRegistration()
        {
            _view.ShowRegisterNowNavigation = _license.Status != LicenseStatus.Valid;
            SettingsPage.UpdateLicenceKeyInScanner();
        }

        public void RegisterNowButtonClicked(ImageTypeOnCart imageTypeOnCart)
        {
            OpenRegistrationPage(imageTypeOnCart);
        }

        public void OpenRegistrationPage(ImageTypeOnCart imageTypeOnCart, string additionalParams = "")
        {
            OpenUrlInBrowser(Links.RegisterTracker + additionalParams);
        }

        /// <summary>
        /// Opens the key popup; the lightbox asked for at install (-showActvLighbox=1), shown when
        /// the main page loads, is not shown again once the user has taken it up.
        /// </summary>
        public void ActivationLightboxClicked()
        {
            GeneralSettings.GetInstance().ShowActivateLightbox.Value = false;
            ShowPopupSubmitKey(true, false);
        }
        #endregion

        #region Window and application
        public void MinimizeApplicationClicked()
        {
            _view.Visible = false;
        }

        /// <summary>
        /// The window's close: an unregistered user gets the quit lightbox (complete the scan,
        /// cancel or quit); else to the tray when the setting asks for it, else the application quits.
        /// </summary>
        public void CloseApplicationClicked()
        {
            if (_license.Status != LicenseStatus.Valid)
                RegisterFlow.Load(RegisterFlow.LoadOn.ApplicationQuit, "");
            else if (GeneralSettings.GetInstance().MinimizeToTrayOnClose.Value)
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
                + "&uuid=" + Uri.EscapeDataString(Logger.UUID ?? "") + "&lang=" + Uri.EscapeDataString(LanguageCode);
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                var client = new RestClient(QuestionFormUrl, HttpVerb.POST, postData) { ContentType = "application/x-www-form-urlencoded" };
                if (client.MakeRequest() == null)
                    Logger.Report("Presenter.SendQuestionForm", "Question not sent", false);
            });
        }
        #endregion

        #region Optimizer
        /// <summary>
        /// Delete on the optimizer page: the checked (FixEnabled) entries are fixed, the rest stay.
        /// </summary>
        public void FixButtonClicked()
        {
            var problems = _optimizerScanner.Problems;
            if (problems != null)
                _optimizerScanner.Fix(problems);
            UpdateOptimizerUI();
        }

        public void SelectionCheckBoxChanged(int isChecked)
        {
            var problems = _optimizerScanner.Problems;
            if (problems != null)
                foreach (var item in problems)
                    item.FixEnabled = isChecked == 1;
            UpdateOptimizerUI();
        }

        public void OptimizerReScan()
        {
            _optimizerScanner.StartScan(OptimizerAreas.GetInstance().GetSections());
        }

        /// <summary>
        /// A new scan's entries all come checked.
        /// </summary>
        private void OptimizerScanCompleted(object sender, EventArgs e)
        {
            var problems = _optimizerScanner.Problems;
            if (problems != null)
                foreach (var item in problems)
                    item.FixEnabled = true;
            UpdateOptimizerUI();
        }

        /// <summary>
        /// Cleans all the unsafe entries, checked or not; entries marked safe stay.
        /// </summary>
        public void OneClickSpeedUp()
        {
            var problems = _optimizerScanner.Problems;
            if (problems != null)
                foreach (var item in problems)
                    item.FixEnabled = !item.IsSafe;
            FixButtonClicked();
        }

        /// <summary>
        /// Shows the last scan's entries that are not fixed yet, one row each with its check box
        /// errorCheckBox&lt;index in the scan's list&gt;. Before any scan (the page's first load) it
        /// starts one; the scan's end shows its result.
        /// </summary>
        public void UpdateOptimizerUI()
        {
            var problems = _optimizerScanner.Problems;
            if (problems == null)
            {
                OptimizerReScan();
                return;
            }
            var rows = new System.Text.StringBuilder();
            int total = 0, selected = 0;
            for (int i = 0; i < problems.Count; i++)
            {
                if (problems[i].IsFixed)
                    continue;
                total++;
                if (problems[i].FixEnabled)
                    selected++;
                rows.Append("<p><label><input type='checkbox' id='errorCheckBox" + i + "'" + (problems[i].FixEnabled ? " checked" : "") + "> <b>" +
                            System.Net.WebUtility.HtmlEncode(problems[i].ValueName) + "</b> " +
                            System.Net.WebUtility.HtmlEncode(problems[i].Description) + "</label></p>");
            }
            _view.UpdateIssueListOnOptimizerUI(rows.ToString());
            _view.UpdateTotalIssues(total.ToString(), selected + " items selected");
            // ShowPopup shows the window's shadow for a shown div and hides it for a hidden one:
            // the hidden one goes last.
            if (total > 0)
            {
                _view.ShowOptimizerErrorDiv = true;
                _view.ShowOptimizerZeroErrorDiv = false;
            }
            else
            {
                _view.ShowOptimizerZeroErrorDiv = true;
                _view.ShowOptimizerErrorDiv = false;
            }
            _view.Update_Optimizer_Notification_div(total, selected);
        }

        public void ErrorDetailsCheckBoxClicked(string id)
        {
            var problems = _optimizerScanner.Problems;
            int index;
            if (problems != null && int.TryParse(id, out index) && index < problems.Count)
                problems[index].FixEnabled = !problems[index].FixEnabled;
            UpdateOptimizerUI();
        }
        #endregion

        public void Dispose()
        {
            KillScanner();
        }
    }
}
