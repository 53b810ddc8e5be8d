/*
 * Connects a settings page shown in an embedded view to the app's settings singletons, the driver
 * scanner and the scan scheduler. InitPage must run first: it stores the view, scanner and license
 * in static fields, copies scan-area settings into the scanner and subscribes to license
 * validation. SettingsPageSync dispatches on object name and sync type; "fetch" returns a settings
 * object as JSON, "save" parses JSON back and, for some objects, reapplies scanner or scheduler
 * state. InitializeSettings seeds schedule defaults when no date and time are stored.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ValleMex.UserSettings;
using ValleMex.Utils;
using ValleMex.Language;
using ValleMex.UI.Popups;
using ValleMex.Scheduling;

namespace ValleMex.UI.Pages
{
    public class SettingsPage {
        private SettingsPage() { }
        /// <summary>
        /// Domain and LicenseModel address the page object whose method HideLicenseTab invokes;
        /// LicenseModel is also a sync object name.
        /// </summary>
        const string Domain = "window";
        const string OverviewModel = "OverviewModel";
        const string SetMethod = "set";
        const string LicenseModel = "LicenseKey";

        /// <summary>
        /// Shared static state: _this is created lazily by GetInstance, the other three are set by
        /// InitPage and read by instance and static methods alike.
        /// </summary>
        private static SettingsPage _this;
        private static MVP.IMainView _view;
        private static Scanner.DriversScanner _scanner;
        private static Licensing.License _license;


        /// <summary>
        /// Needs _scanner from InitPage. Runs at init and after each Scan Areas save, so the
        /// scanner always reflects the latest stored values.
        /// </summary>
        private static void SetScanSettings() {
            //set default downloads folder
            string downloadFolder = ScanAreas.GetInstance().DownloadFolder.Value;
            // A stored folder that is empty or no longer exists is replaced with
            // StartupPath\Downloads and written back to the setting before being copied to the
            // scanner.
            if (string.IsNullOrEmpty(downloadFolder) || !Directory.Exists(downloadFolder))
                ScanAreas.GetInstance().DownloadFolder.Value = Application.StartupPath + "\\Downloads";

            //Set properties
            _scanner.DownloadsFolder = ScanAreas.GetInstance().DownloadFolder.Value;
            _scanner.IncludeUnplugged = ScanAreas.GetInstance().IncludeUnplugged.Value;
            _scanner.IncludeSystemDevices = ScanAreas.GetInstance().IncludeSystemDevices.Value; 
            _scanner.IncludeBrandedDriversOnly = ScanAreas.GetInstance().IncludeBrandedDriversOnly.Value;

            UpdateLicenceKeyInScanner();
        }

        /// <summary>
        /// Reads the key through License.GetInstance() rather than the _license field, and requires
        /// _scanner to be set.
        /// </summary>
        public static void UpdateLicenceKeyInScanner() => _scanner.LicenseKey = Licensing.License.GetInstance()._key.Value;
     

        public static void InitPage(MVP.IMainView view, Scanner.DriversScanner scanner, Licensing.License license) {
            _view = view;
            _scanner = scanner;
            _license = license;

            // Scanner settings are applied before the handler is attached, so a validation result
            // never arrives before the page state exists.
            SetScanSettings();            
            _license.ValidateComplete += HideLicenseTab;
        }

        
        /// <summary>
        /// Only a valid result hides the tab; an invalid one leaves it visible.
        /// </summary>
        private static void HideLicenseTab(bool isValidLicense) {
            if (!isValidLicense) return;

            _view.InvokeObjectMethodOnIFrameDomain(Domain, LicenseModel, "hideLicenseTab", "");
        }

        
        /// <summary>
        /// True once InitPage has stored a view.
        /// </summary>
        public static bool IsInitialized => _view != null;


        public static SettingsPage GetInstance() {
            if (_this == null)
                _this = new SettingsPage();

            return _this;
        }

        /// <summary>
        /// Returns JSON for fetch, a chosen path for browseFolder, and null for saves, unknown
        /// names or types, a cancelled dialog, or any caught exception.
        /// </summary>
        public string SettingsPageSync(string syncType, string objectName, string objectJson) {
            string json = null;
            try {
                switch (objectName) {
                    case "ScanAreasSetttings":
                        if (syncType == "fetch") {
                            json = ScanAreas.GetInstance().toJSON();
                        }
                        else if (syncType == "save" && objectJson != null) {
                            ScanAreas.GetInstance().parseJSON(objectJson);
                            // Reapplying here makes saved scan areas take effect in the scanner
                            // immediately.
                            SetScanSettings();
                            MessageBox.Show(translate.getLangString("Scan Areas settings have been saved.", LanguageCode), "Driver Whiz");
                        }
                        else if (syncType == "browseFolder") {
                            var path = ShowBrowserFolderDialog();
                            // A cancelled dialog yields null, which falls through to return json,
                            // also null.
                            if (!string.IsNullOrEmpty(path))
                                return path;
                        }

                        break;


                    case "ScheduleTypeSettings":
                        if (syncType == "fetch") {
                            json = ScheduleType.GetInstance().toJSON();
                        }
                        else if (syncType == "save" && objectJson != null) {
                            // Saving this or DaysOfTheWeek only updates the singleton; the
                            // scheduler receives their values when DateAndTime is saved and Apply
                            // reads all three.
                            ScheduleType.GetInstance().parseJSON(objectJson);
                        }
                        break;

                    case "DaysOfTheWeekSettings":
                        if (syncType == "fetch") {
                            json = DaysOfTheWeek.GetInstance().toJSON();
                        }
                        else if (syncType == "save" && objectJson != null) {
                            DaysOfTheWeek.GetInstance().parseJSON(objectJson);
                        }
                        break;

                    case "DateAndTimeSettings":
                        if (syncType == "fetch") {
                            json = DateAndTime.GetInstance().toJSON();
                        }
                        else if (syncType == "save" && objectJson != null) {
                            DateAndTime.GetInstance().parseJSON(objectJson);                            
                            ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
                            MessageBox.Show(translate.getLangString("Scheduler settings have been saved.", LanguageCode), "Driver Whiz");
                        }
                        break;

                    case "GeneralSettings":
                        if (syncType == "fetch") {
                            json = GeneralSettings.GetInstance().toJSON();
                        }
                        else if (syncType == "save" && objectJson != null) {
                            GeneralSettings.GetInstance().parseJSON(objectJson);
                            ScanScheduler.GetInstance().OnStartup(GeneralSettings.GetInstance().RunApplicationAtStartupAndStartScan.Value);
                            MessageBox.Show(translate.getLangString("General settings have been saved.", LanguageCode), "Driver Whiz");
                        }
                        break;



                    // Ignores syncType and objectJson and opens the registration popup.
                    case LicenseModel:
                        RegisterNow.Load(RegisterNow.State.AskForRegistration, false);
                        break;


                }
            }
            catch (Exception ex) {
                // Assignments to json come last in each branch, so after an exception null is
                // returned.
                Logger.Report_Error(ex, "Settings \nSettingsPageSync");
            }
            return json;
        }

        /// <summary>
        /// The startup flag is applied on every call; the defaults below run only when both Date
        /// and Time are empty.
        /// </summary>
        public static void InitializeSettings() {


            ScanScheduler.GetInstance().OnStartup(GeneralSettings.GetInstance().RunApplicationAtStartupAndStartScan.Value);


            if (DateAndTime.GetInstance().Date.Value == "" && DateAndTime.GetInstance().Time.Value == "") {
                var dt = DateTime.Now;

                // Formatting with underscores then replacing them gives dd/MM/yyyy with literal
                // slashes, since '/' in a .NET format string would be the culture's date
                // separator.
                DateAndTime.GetInstance().Date.Value = dt.ToString("dd_MM_yyyy").Replace("_", "/");
                // 12-hour clock with designator, for example 14:05 becomes 02:05 PM under an
                // English culture.
                DateAndTime.GetInstance().Time.Value = dt.ToString("hh:mm tt");


                ScheduleType.GetInstance().Id.Value = "option3";

                DaysOfTheWeek.GetInstance().Monday.Value = false;
                DaysOfTheWeek.GetInstance().Tuesday.Value = false;
                DaysOfTheWeek.GetInstance().Wednesday.Value = false;
                DaysOfTheWeek.GetInstance().Thursday.Value = false;
                DaysOfTheWeek.GetInstance().Friday.Value = false;
                DaysOfTheWeek.GetInstance().Saturday.Value = false;
                DaysOfTheWeek.GetInstance().Sunday.Value = false;


                // After all days are cleared, only today is selected; DayOfWeek.ToString() gives
                // the English enum name regardless of culture.
                DaysOfTheWeek.GetInstance().Set(DateTime.Now.DayOfWeek.ToString(), true);


                ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), true);
                ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
            }
        }


        /// <summary>
        /// The using block disposes the dialog; null means the user did not confirm.
        /// </summary>
        private string ShowBrowserFolderDialog() {
            using (var fbd = new FolderBrowserDialog()) {
                DialogResult result = fbd.ShowDialog();

                return result == DialogResult.OK ? fbd.SelectedPath : null;
            }
        }



        /// <summary>
        /// Evaluated once at class initialization, so later language changes in GeneralSettings are
        /// not seen here; appending "" turns a null value into an empty string.
        /// </summary>
        public static string LanguageCode =
        GeneralSettings.GetInstance().Language.Value + "";
    }
}
