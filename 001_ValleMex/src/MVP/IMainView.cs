using System;
namespace ValleMex.MVP
{
    /// <summary>
    /// Interface for MainView.
    /// </summary>
    public interface IMainView
    {
        /// <summary>
        /// Visible property for MainView.
        /// </summary>
        /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
        bool Visible { get; set; }

        /// <summary>
        /// The string argument comes from the settings page, and its format is set by the view.
        /// </summary>
        event Action<string> OnSettingsClick;  

        /// <summary>
        /// Update the group error visibility/hide and update the value
        /// </summary>
        /// <param name="groupId">Group identifier.</param>
        /// <param name="value">Value.</param>
        void UpdateErrorGroupValue( int groupId, int value);

        /// <summary>
        /// Pairs with UpdateErrorGroupValue and uses the same groupId. This one sets progress, not
        /// the error count.
        /// </summary>
        void UpdateErrorGroupProgress(int groupId, int progress);

        /// <summary>
        /// Update the total errors.
        /// </summary>
        /// <param name="value">Value.</param>
        void UpdateTotalErrors( string value );

        /// <summary>
        /// Updates the progress section.
        /// </summary>
        /// <param name="status">Status.</param>
        void UpdateProgressSection( string status );

        /// <summary>
        /// Updates the last issue found.
        /// </summary>
        /// <param name="issue">Issue.</param>
        void UpdateLastIssueFound( string issue );

        /// <summary>
        /// Updates the system status.
        /// </summary>
        /// <param name="status">Status.</param>
        void UpdateSystemStatus( string status );

        /// <summary>
        /// Updates the system last scan time.
        /// </summary>
        /// <param name="time">Time.</param>
        void UpdateSystemLastScanTime( string time );

        /// <summary>
        /// Updates the threats detected.
        /// </summary>
        /// <param name="value">Value.</param>
        void UpdateThreatsDetected(int value);

        /// <summary>
        /// Updates the total corrected issues.
        /// </summary>
        /// <param name="value">Value.</param>
        void UpdateTotalIssuesCorrected(int value);

        /// <summary>
        /// Updates the summary totals found.
        /// </summary>
        /// <param name="value">Value.</param>
        void UpdateSummaryTotalIssues(int value);

        /// <summary>
        /// Meters the status change.
        /// </summary>
        /// <param name="totalErrors">Total errors.</param>
        void MeterStatusChange(int totalErrors);

        /// <summary>
        /// Updates the system info.
        /// </summary>
        /// <param name="system">System.</param>
        /// <param name="OS">OS.</param>
        /// <param name="OSArchitecture">OS architecture.</param>
        /// <param name="RAM">R.</param>
        /// <param name="CPU">C.</param>
        void UpdateSystemInfo(string system, string OS, string OSArchitecture, string RAM, string CPU);

        /// <summary>
        /// Loads the html page.
        /// </summary>
        /// <returns>The html page.</returns>
        /// <param name="htmlPath">Html path.</param>
        void LoadHtmlPage(string htmlPath);

        /// <summary>
        /// Show then wait window.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        /// <param name="errorCount">Error count.</param>
        void ShowPopupWait( bool show, int errorCount );

        /// <summary>
        /// Navs to tab.
        /// </summary>
        /// <param name="tabName">Tab name.</param>
        /// <param name="urlParams">URL parameters.</param>
        void NavigateToTab( string tabName, string urlParams = null );

        /// <summary>
        /// Toggles the scan progress bar.
        /// </summary>
        /// <param name="state">State.</param>
        void StartStopScanProgressBar(string state);

        /// <summary>
        /// Toggles the download progress bar.
        /// </summary>
        /// <param name="state">State.</param>
        void StartStopDownloadProgressBar( int state );

        /// <summary>
        /// Toggles the fix progress bar.
        /// </summary>
        /// <param name="state">State.</param>
        void StartStopFixProgressBar(int state, int plength);

        /// <summary>
        /// Updates the color of the progress.
        /// </summary>
        /// <returns>The progress color.</returns>
        /// <param name="value">Value.</param>
        string UpdateProgressColor( string value, string type );

        /// <summary>
        /// Enables the start button.
        /// </summary>
        /// <param name="state">State.</param>
        void EnableStartButton( bool state );

        /// <summary>
        /// Enables the stop button
        /// </summary>
        /// <param name="state">State.</param>
        void EnableStopButton( bool state );

        /// <summary>
        /// Enables the pause button.
        /// </summary>
        /// <param name="state">State.</param>
        void EnablePauseButton( bool state );

        /// <summary>
        /// Enables the fix button.
        /// </summary>
        /// <param name="state">State.</param>
        void EnableFixButton( bool state );

        /// <summary>
        /// Show Fix button or not.
        /// </summary>
        /// <param name="show">State.</param> 
        void ShowFixButton(bool show);


        // <summary>
        /// Show BigFix button or not.
        /// </summary>
        /// <param name="show">State.</param>
        void ShowBigFixButton(bool show, bool isScanAgain = false);

        /// <summary>
        /// Showes the bottom register button.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowBottomRegisterButton( bool show );

        /// <summary>
        /// Shows the start button.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowStartButton( bool show );

        /// <summary>
        /// Shows the stop button.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowStopButton( bool show );

        /// <summary>
        /// Shows the pause button.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowPauseButton( bool show );

        /// <summary>
        /// Shows the resume button.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowResumeButton( bool show );

        /// <summary>
        /// Shows the article.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowArticle( bool show );

        /// <summary>
        /// Updates the license key in register.
        /// </summary>
        /// <param name="key">Key.</param>
        void UpdateLicenseKeyInRegister( string key );

        /// <summary>
        /// Updates the license key in about.
        /// </summary>
        /// <param name="key">Key.</param>
        void UpdateLicenseKeyInAbout( string key );

        /// <summary>
        /// Adds the disable class to the table.
        /// </summary>
        /// <param name="disabledAreas">Disabled areas.</param>
        void AddDisableClassToTable( bool[] disabledAreas );

        /// <summary>
        /// Shows the popup wait.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowPopupWait( bool show );

        /// <summary>
        /// Shows the popup submit key.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowPopupSubmitKey( bool show );

        /// <summary>
        /// Shows the popup register now.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowPopupRegisterNow( bool show );

        /// <summary>
        /// Shows the popup continue registration.
        /// </summary>
        /// <param name="show">If set to <c>true</c> show.</param>
        void ShowPopupContinueRegistration( bool show );

        /// <summary>
        /// Updates the total errors on register now.
        /// </summary>
        /// <returns>The total errors on register now.</returns>
        /// <param name="total">Total.</param>
        void UpdateTotalErrorsOnRegisterNow( int total );

        /// <summary>
        /// Pastes the license key from clipboard.
        /// </summary>
        /// <param name="key">Key.</param>
        void PasteLicenseKeyFromClipboard( string key );


        /// <summary>
        /// Sets the error details body.
        /// </summary>
        /// <param name="value">Value.</param>
        void SetErrorDetailsBody( string value );

        /// <summary>
        /// Clears the error details table.
        /// </summary>
        void ClearErrorDetailsTable();

        /// <summary>
        /// Adds the error to details table.
        /// </summary>
        /// <param name="isChecked">If set to <c>true</c> is checked.</param>
        /// <param name="value">Value.</param>
        /// <param name="location">Location.</param>
        /// <param name="id">Identifier.</param>
        void AddErrorToDetailsTable(bool isChecked, string value, string location, int id);

        /// <summary>
        /// Updates the optimizer notification div.
        /// </summary>
        /// <param name="total">Total.</param>
        /// <param name="FixEnabledCount">Fix enabled count.</param>
        void Update_Optimizer_Notification_div(int total, int FixEnabledCount);

        /// <summary>
        /// Updates the total errors in details page.
        /// </summary>
        /// <param name="total">Total.</param>
        /// <param name="errorGroup">Error group.</param>
        void UpdateTotalErrorsDetectedDetails(int total, int errorGroup);

        /// <summary>
        /// Adds the section to details table.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="description">Description.</param>
        void AddSectionToDetailsTable(string name, string description);

        /// <summary>
        /// Checks the error in details table.
        /// </summary>
        /// <param name="id">Identifier.</param>
        /// <param name="check">If set to <c>true</c> check.</param>
        void CheckErrorInDetailsTable(int id, bool check);

        /// <summary>
        /// Checks all errors in details table.
        /// </summary>
        void CheckAllErrorsInDetailsTable();
        /// <summary>
        /// Set checkboxes on settings page.
        /// </summary>
        /// <param name="name">Elemnt Id</param>
        /// <param name="value"></param>
        void SetSettingsCheckBox(string name, bool value);

        /// <summary>
        /// These setters are write-only, so the current popup state cannot be read back. The caller
        /// must track what is showing.
        /// </summary>
        bool ShowCompleteScanPopup { set; }
        bool ShowFixErrorsPopup { set; }
        bool ShowZeroErrorPopup { set; }

        /// <summary>
        /// Write-only numbers for the fix-errors popup. This contract sets no range for the
        /// progress value.
        /// </summary>
        int TotalErrorsInFixErrorsPopup { set; }
        int ProgressInFixErrorsPopup { set; }

        /// <summary>
        /// The handlers get no arguments, so anything they need must come from presenter state.
        /// </summary>
        event Action OnCompleteScanClicked;
        event Action OnQuitClicked;

        /// <summary>
        /// There is one flag per stage of the update flow. Nothing here stops more than one being
        /// shown at once.
        /// </summary>
        bool ShowUpdateWaitPopup { set; }
        bool ShowUpdatesAvailablePopup { set; }
        bool ShowUpdatesUptodatePopup { set; }
        bool ShowUpdateDownloadingPopup { set; }
        bool ShowUpdateDownloadCompletedPopup { set; }

        /// <summary>
        /// These are parameterless click events for the update flow buttons. The view passes no
        /// state with them.
        /// </summary>
        event Action CheckForUpdatesClick;
        event Action DownloadUpdatesClick;
        event Action InstallUpdatesClick;
        event Action UpdatePageClick;

        /// <summary>
        /// Each flag controls its own button independently of the other two.
        /// </summary>
        void ShowHomeButtons(bool RegisterButton, bool RescanButton, bool UpgradeButton);
        void HideFreeTrialLabels();

     

        /// <summary>
        /// Write-only values for the About page. The version is a System.Version, and the other two
        /// are display strings.
        /// </summary>
        Version UpdateProductVersionInAbout { set; }
        String UpdateLicenseVersionInAbout { set; }
        String UpdateSubscriptionTypeInAbout { set; }

        bool ShowGetLicenseButton { set; }

        /// <summary>
        /// The title count and the content count are set separately. Both must be set when they
        /// should show the same total.
        /// </summary>
        bool ShowAfterWaitFixAllPopup { set; }
        int AfterWaitFixAllPopup_TotalErrorsInTitle { set; }
        int AfterWaitFixAllPopup_TotalErrorsInContent { set; }
        int AfterWaitFixAllPopup_DamageLevel { set; }
        string AfterWaitFixAllPopup_SystemHealth { set; }
        event Action PopupAfterWaitFixAll;

        /// <summary>
        /// There are two register popups. Each has a licence text setter and a paste event, and the
        /// UpgradeToAV set mirrors the plain one.
        /// </summary>
        bool ShowPopupRegister { set; }

        string SetPopupRegisterLicense { set; }
        event Action PopupRegisterPasteLicense;

        bool ShowPopupRegisterUpgradeToAV { set; }
        string SetPopupRegisterUpgradeToAVLicense { set; }
        event Action PopupRegisterUpgradeToAVPasteLicense;

        bool HighlightRegisterAntivirusErrorGroup { set; }

        /// <summary>
        /// HideAllPopups closes every popup in one call. Exit and Minimize act on the window
        /// itself.
        /// </summary>
        void HideAllPopups();
        void Exit();
        void Minimize();


        /// <summary>
        /// The meaning of each state integer passed to FixingProgressGroupStatus is defined by the
        /// view.
        /// </summary>
        bool ShowFixingProgress { set; }
        int FixingProgressTotalErrors { set; }
        void FixingProgressGroupStatus(int id, int state);

        bool ShowFixComplete { set; }

        bool ShowZeroErrorsScreen { set; }
        string UpdateZeroErrorsScreenScanTime { set; }
        /// <summary>
        /// This is the only licence query on the view. Unlike most members, it returns a value
        /// instead of receiving one.
        /// </summary>
        bool islicenceStatusValid();

        bool ShowLiveHelpNumber { set; }
        bool ShowRegisterNowNavigation { set; }

        /// <summary>
        /// force defaults to true, so a call with no arguments passes true.
        /// </summary>
        void ShowWindowInFront(bool force = true);

        void SetDownloadProgressBar(int progress);

        /// <summary>
        /// This one is readable as well as writable, unlike the popup flags, so other code can
        /// check it before acting.
        /// </summary>
        bool SystemIsShuttingDown { get; set; }

        /// <summary>
        /// The two Invoke methods differ only in targeting an embedded frame or the page itself.
        /// The json string is passed through unchanged.
        /// </summary>
        void InvokeObjectMethodOnIFrameDomain(string domain, string objectName, string method, string json);

        void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json);

        /// <summary>
        /// Raised with one string per detected device. The format of that string is set by whoever
        /// raises the event.
        /// </summary>
        event Action<string> DeviceDetectedEvent;


        void ShowRegPopup(bool show);

        void UpdateResultSprite(int groupId);

        bool ShowFixDiv { set; }
        void ShowRescanButton(bool show);
        bool ShowOptimizerWindow { set; }
        /// <summary>
        /// Same parameter list as UpdateSystemInfo, so both can be fed from one set of system
        /// values.
        /// </summary>
        void UpdateSystemInformation(string system, string OS, string OSArchitecture, string RAM, string CPU);
        bool ShowOptimizerErrorDiv { set; }
        bool ShowOptimizerZeroErrorDiv { set; }
        /// <summary>
        /// Takes ready-made HTML, so the markup is built before the call.
        /// </summary>
        void UpdateIssueListOnOptimizerUI(string stringHTML);
        /// <summary>
        /// Both totals arrive as strings, so any number formatting happens before the call.
        /// </summary>
        void UpdateTotalIssues(string value, string TotalSelectedIssues);
    }
}
