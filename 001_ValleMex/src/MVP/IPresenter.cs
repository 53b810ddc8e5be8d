/*
 * Declares what the presenter must handle for the view: scan control, navigation, licensing and
 * registration, updates, driver actions, settings sync and optimizer actions. Most members react
 * to user input, many taking a Buttons value from a page or popup type. A few return results to
 * the caller, such as the license, a navigation permission or a settings reply string.
 */
using System;
using ValleMex.Licensing;
using ValleMex.Scanner;
using ValleMex.UI.Pages;
using static ValleMex.UI.Pages.AboutPage;
using static ValleMex.UI.Pages.Home;
using static ValleMex.UI.Pages.Main;
using static ValleMex.UI.Pages.Overview;
using static ValleMex.UI.Pages.SystemScan;
using static ValleMex.UI.Pages.Update;
using ValleMex.UI.Popups;
using static ValleMex.UI.Popups.UpdateDrivers;

namespace ValleMex.MVP
{
    /// <summary>
    /// Implementers are disposable, so whoever creates the presenter is responsible for releasing
    /// it.
    /// </summary>
    public interface IPresenter : IDisposable
    {
        void StartButtonClicked();
        void StartScanFromTaskBar();
        void StopButtonClicked();
        void PauseButtonClicked();
        void ResumeButtonClicked();
        bool IsAllowedNavigationToPage();
        void NavigateCompleted( string htmlPage );
        void GetActivationKeyClicked();
        void RegisterButtonClicked();
        void UpdateUIafterRegistration();
        /// <summary>
        /// The cart image choice travels as an ImageTypeOnCart value, the same type
        /// OpenRegistrationPage takes.
        /// </summary>
        void RegisterNowButtonClicked(ImageTypeOnCart ImageTypeOnCart);
        void SubmitActivationKeyClicked(string key);
        void MinimizeApplicationClicked();
        void CloseApplicationClicked();
        void NotifyJSError(string error);
        void OpenSupportFile();
        void OpenBugReportFile();
        void ExitScanner();
        void KillScanner();
        License getLicense();
        /// <summary>
        /// Settings exchange goes through strings: a sync type, an object name and its JSON, with a
        /// string returned to the caller.
        /// </summary>
        string SettingsPageSync(string syncType, string objectName, string objectJson);
        bool IsLaunchedOnBoot {get; set;}
        void DisableScanOnLaunch();

        void OnCheckForUpdatesClick();

        void SendQuestionForm(string userName, string userEmail, string messageText, string driverName, bool isSpecificMessage);

        void UpdatePageClicked(Update.Buttons button);
        void OverviewPageClicked(Overview.Buttons button);
        void RegisterFlowPopupClicked(RegisterFlow.Buttons button);
        void SystemScanPageClicked(SystemScan.Buttons button);
        void DriverSelectedClicked(string deviceName, string category);
        /// <summary>
        /// UpdateDriverClicked has two overloads: one picks a driver by name and category, the
        /// other carries a button from the update-drivers popup.
        /// </summary>
        void UpdateDriverClicked(string name, string category);
        void UpdateDriverClicked(UpdateDrivers.Buttons button);
        void AboutPageClicked(AboutPage.Buttons button);
        void HomePageClicked(Home.Buttons button);
        /// <summary>
        /// The isDailySecretScan flag lets callers start a launch scan in a second mode through the
        /// same method.
        /// </summary>
        void StartScanOnLaunch(bool isDailySecretScan);
        void MainPageClicked(Main.Buttons button);
        void QuitAppClicked();
        void MainPageNavigateRequest(Main.Pages page);
        bool TryNavigateMainPage(Main.Pages page);
        bool EventContainsException(EventArgs e, bool notifyUser);
        /// <summary>
        /// additionalParams defaults to empty, so callers with no extra parameters can leave it out.
        /// </summary>
        void OpenRegistrationPage(ImageTypeOnCart imageTypeOnCart, string additionalParams = "");

        void IgnoreDriverClicked(string name, string category);

        void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment);

        void ShowMessageBox(string message, string title);

        void ActivationLightboxClicked();
        void FixButtonClicked();
        void SelectionCheckBoxChanged(int isChecked);
        void OptimizerReScan();
        void OneClickSpeedUp();
        void UpdateOptimizerUI();
        void ErrorDetailsCheckBoxClicked(string id);
    }
}
