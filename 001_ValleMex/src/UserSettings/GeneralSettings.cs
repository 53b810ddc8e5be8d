/*
 * Groups the application's persisted general options behind one lazily created instance, each
 * bound to a key and a group name. toJSON and parseJSON exchange only three fields with callers:
 * the language, run-at-startup, and the close behaviour, which is passed as a translated label.
 * That label must therefore round-trip through the translation lookup in the same language.
 * ApplyRegisteredUserSettings resets scheduling settings across DaysOfTheWeek, ScheduleType,
 * DateAndTime and ScanScheduler in one fixed sequence.
 */
using ValleMex.Language;
using ValleMex.Scheduling;
using ValleMex.Settings;
using ValleMex.Utils;
using ValleMex.Utils.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ValleMex.UserSettings
{
    public class GeneralSettings
    {
        private static GeneralSettings _this;

        public static GeneralSettings GetInstance()
        {
            if (_this != null)
                return _this;
            else
                return _this = new GeneralSettings();
        }

        public PersistentBool MinimizeToTrayOnClose;
        public PersistentBool RunApplicationAtStartupAndStartScan;
        public PersistentBool MinimizeToTrayOnStartup;
        public PersistentBool StartScanWhenApplicationLaunches;
        public PersistentValue Language;
        public PersistentBool FirstScanCompleted;
        public PersistentBool FirstLaunchAfterInstall;
        public PersistentValue RegistrationDate;
        public PersistentValue LastAutoPopupTime;
        public PersistentValue UUID;
        public PersistentBool FirstScanStartAfterInstall;
        public PersistentValue DismissedDrivers;
        public PersistentValue ClickID;
        public PersistentValue SubSource;
        public PersistentValue RegistrationKey;
        public PersistentBool ShowActivateLightbox;
        public PersistentBool ShowRegistrationCart;
        public PersistentValue BuildDate;

        private GeneralSettings()
        {
            MinimizeToTrayOnClose = new PersistentBool("MinimizeToTrayOnClose", "GeneralSettings", true);
            RunApplicationAtStartupAndStartScan = new PersistentBool("RunApplicationAtStartupAndStartScan", "GeneralSettings", false);
            MinimizeToTrayOnStartup = new PersistentBool("MinimizeToTrayOnStartup", "GeneralSettings", true);
            StartScanWhenApplicationLaunches = new PersistentBool("StartScanWhenApplicationLaunches", "GeneralSettings", true);
            Language = new PersistentValue("Language", "GeneralSettings", null);
            FirstScanCompleted = new PersistentBool("FirstScanCompleted", "GeneralSettings", false);
            FirstLaunchAfterInstall = new PersistentBool("FirstLaunchAfterInstall", "GeneralSettings", true);
            RegistrationDate = new PersistentValue("RegistrationDate", "GeneralSettings", null);
            LastAutoPopupTime = new PersistentValue("LastAutoPopupTime", "GeneralSettings", null);
            this.UUID = new PersistentValue("UUID", "GeneralSettings", null);
            FirstScanStartAfterInstall = new PersistentBool("FirstScanStartAfterInstall", "GeneralSettings", true);
            DismissedDrivers = new PersistentValue("DismissedDrivers", "GeneralSettings", null);
            ClickID = new PersistentValue("ClickID", "GeneralSettings", null);
            SubSource = new PersistentValue("SubSource", "GeneralSettings", null);
            // Stored under key LicenseKey in group LicenseInformation, not under its field name
            // and the GeneralSettings group like the other settings.
            RegistrationKey = new PersistentValue("LicenseKey", "LicenseInformation", null);
            ShowActivateLightbox = new PersistentBool("ShowActivateLightbox", "GeneralSettings", false);
            ShowRegistrationCart = new PersistentBool("ShowRegistrationCart", "GeneralSettings", true);
            // Defaults to the local date at creation, formatted as four-digit year, full month
            // name and two-digit day.
            BuildDate = new PersistentValue("BuildDate", "GeneralSettings", DateTime.Now.ToString("yyyy MMMM dd"));
        }

        public void parseJSON(string json)
        {
            var jsonObject = (JObject)JsonConvert.DeserializeObject(json);
            // The language is captured before it is overwritten, so the close label below is
            // compared with the translation in the language toJSON used, not the newly selected
            // one.
            string current_language = GetInstance().Language.Value.ToString();
            // Only Language, run-at-startup and the close option are read here; every other
            // setting keeps its current value.
            this.Language.Value = jsonObject["Language"].ToString().Trim();

            this.RunApplicationAtStartupAndStartScan.Value = (bool)jsonObject["RunApplicationAtStartupAndStartScan"];

            // True only when the trimmed label equals the translated minimize text. Any other
            // label, such as the translated exit text, yields false.
            this.MinimizeToTrayOnClose.Value = (jsonObject["MinimizeToTrayOnClose"].ToString().Trim() == translate.getLangString("Minimize to system tray", current_language));
        }

        public string toJSON()
        {
            string current_language = GetInstance().Language.Value.ToString();

            // Emits a translated label instead of a bool: true becomes the minimize text in the
            // current language and false the exit text, which parseJSON turns back into a bool.
            string minimizeToTrayOnCloseText = (this.MinimizeToTrayOnClose.Value) ? translate.getLangString("Minimize to system tray", current_language) : translate.getLangString("Exit Driver Whiz", current_language);

            JObject options = new JObject(
                new JProperty("Language", this.Language.Value),
                new JProperty("RunApplicationAtStartupAndStartScan", this.RunApplicationAtStartupAndStartScan.Value),
                new JProperty("MinimizeToTrayOnClose", minimizeToTrayOnCloseText)
            );
            return options.ToString();
        }

        /// <summary>
        /// Records the registration time, turns off run-at-startup, and selects today as the only
        /// scheduled day before applying the schedule. This order lets Apply and DailyTask receive
        /// the final values.
        /// </summary>
        public static void ApplyRegisteredUserSettings()
        {
            GetInstance().RegistrationDate.Value = DateTime.Now.ToString();
            GetInstance().RunApplicationAtStartupAndStartScan.Value = false;
            ScanScheduler.GetInstance().OnStartup(false);

            ScheduleType.GetInstance().Id.Value = "option3";
            // All seven days are cleared before Set turns today back on, leaving exactly one day
            // selected. DayOfWeek.ToString() yields the English names that Set matches.
            DaysOfTheWeek.GetInstance().Monday.Value = false;
            DaysOfTheWeek.GetInstance().Tuesday.Value = false;
            DaysOfTheWeek.GetInstance().Wednesday.Value = false;
            DaysOfTheWeek.GetInstance().Thursday.Value = false;
            DaysOfTheWeek.GetInstance().Friday.Value = false;
            DaysOfTheWeek.GetInstance().Saturday.Value = false;
            DaysOfTheWeek.GetInstance().Sunday.Value = false;
            DaysOfTheWeek.GetInstance().Set(DateTime.Now.DayOfWeek.ToString(), true);
            // Called only after the schedule type and the days are set, so the instances passed in
            // already hold their final values.
            ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
            ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), false);
        }
    }
}
