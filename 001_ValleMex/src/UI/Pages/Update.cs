/*
 * Drives the update page of the web-based main view through a small state machine. InitPage must
 * run first: it stores the view and the updater in static fields, wires the updater's callbacks
 * and consumes a leftover settings backup. After that, Load, the updater callbacks and PageClicked
 * change State, and UpdatePageState pushes it to the view as JSON.
 */
using System;
using Newtonsoft.Json;
using ValleMex.Licensing;
using ValleMex.MVP;
using ValleMex.UserSettings;
using ValleMex.Utils;
using ValleMex.Utils.Helpers;
using ValleMex.Updates;
using System.IO;
using Application = System.Windows.Forms.Application;

namespace ValleMex.UI.Pages
{
    public class Update
    {
        private const string Domain = "Update";
        private const string UpdateModel = "UpdateModel";
        private const string SetMethod = "set";

        /// <summary>
        /// True once InitPage has stored a view. The other members use _view and _updater directly,
        /// so they depend on InitPage having run.
        /// </summary>
        public static bool IsInitialized {
            get { return _view != null; }
        }
        /// <summary>
        /// When set, a successful download starts installing at once instead of waiting for the
        /// Install button.
        /// </summary>
        public static bool IsAutoUpdate { get; set; }

        private static Update _this;

        public static Update GetInstance()
        {
            if (_this == null)
            {
                _this = new Update();
            }
            return _this;
        }
        private static IMainView _view;
        private static AppUpdate _updater;

        public static void InitPage(IMainView view, AppUpdate updater)
        {
            _view = view;
            _updater = updater;
            // Event wiring needs _updater, so it comes after the assignments. Calling InitPage a
            // second time would add the CheckEnded and DownloadEnded handlers again, while
            // DownloadProgress is simply replaced.
            GetInstance().ConfigureUpdateEvents();
            CheckForOldSettingsXml();
        }

        /// <summary>
        /// The numeric enum values are what the page receives, since Json.NET writes enums as
        /// numbers by default.
        /// </summary>
        private States State = States.Checking;

        public enum States
        {
            Checking = 0,
            IsAvailable = 1,
            NotAvailable = 2,
            Downloading = 3,
            ReadyToInstall = 4,
            Installing = 5
        }

        public class UpdateData
        {
            public States   State;
            public int      Progress;
        }

        public enum Buttons
        {
            Cancel = 0,
            Download = 1,
            Install = 2,
            Continue = 3,
        }

        public void Load()
        {
            UpdatePageState();

            // Pushes the current state before the check starts, so a first load shows Checking (0)
            // until the CheckEnded handler sends the result.
            _updater.Check(true);
        }

        public void ConfigureUpdateEvents()
        {
            _updater.CheckEnded += (updateAvailable, version) =>
            {
                State = updateAvailable ? States.IsAvailable : States.NotAvailable;
                UpdatePageState();
            };

            _updater.DownloadProgress = progress =>
            {
                // Returning true asks the updater to stop. Once Cancel has set State to Checking,
                // the next progress report returns true, and that last progress value is still
                // pushed to the view.
                var stopDownload = State != States.Downloading;
                UpdatePageState(progress);
                return stopDownload;
            };

            _updater.DownloadEnded += result =>
            {
                // A failed download falls back to IsAvailable, so the Download button can be used
                // again. A canceled one closes the popup, which a progress push that raced the
                // Cancel click may have opened again.
                if (_updater.Result.ExitStatus == UpdateTerminationStatus.Canceled)
                {
                    _view.HideAllPopups();
                    return;
                }
                // Success moves to ReadyToInstall; a false result returns to IsAvailable.
                State = result ? States.ReadyToInstall : States.IsAvailable;
                if (IsAutoUpdate && result)
                {
                    AutoUpdateInstallStart();
                }
                else
                {
                    UpdatePageState();
                }
            };
        }

        /// <summary>
        /// Cancel and Continue only reset State to Checking and push nothing to the view. Download
        /// and Install start the updater first and then show the new state.
        /// </summary>
        public void PageClicked(Buttons clickedButton)
        {
            switch (clickedButton)
            {
                case Buttons.Cancel:
                    _updater.Cancel();
                    State = States.Checking;
                    break;
                case Buttons.Download:
                    _updater.Download(true);
                    State = States.Downloading;
                    UpdatePageState();
                    break;
                case Buttons.Install:
                    _updater.Install(true);
                    State = States.Installing;
                    UpdatePageState();
                    break;
                case Buttons.Continue:
                    State = States.Checking;
                    break;
            }
        }

        private void UpdatePageState(int progress = 0)
        {
            var data = new UpdateData
            {
                State = State,
                Progress = progress
            };

            // For example, Downloading with progress 40 serializes to {"State":3,"Progress":40}.
            // That JSON is passed to the set method of UpdateModel in the Update domain.
            var js = JsonConvert.SerializeObject(data);
            _view.InvokeObjectMethodOnDomain(Domain, UpdateModel, SetMethod, js);
        }
		
		
		private void AutoUpdateInstallStart()
        {
			_updater.Install(true);
            State = States.Installing;
            UpdatePageState();
        }
		
		private static void CheckForOldSettingsXml()
        {
            try
            {
                // Looks for settings.bak beside the executable. If it holds a license key under
                // LicenseInformation, the key is validated again before the file is deleted.
                string updXmlPath = Application.StartupPath + @"\settings.bak";

                if (!File.Exists(updXmlPath))
                    return;

                XmlHelper temp_xmlHelper = new XmlHelper(updXmlPath);
                string licenseKey = temp_xmlHelper.GetElement("LicenseKey", "LicenseInformation");

                if (!string.IsNullOrEmpty(licenseKey))
                {
                    License.GetInstance().Validate(licenseKey, true);
                }

                // Deletion runs only after reading and validation succeed. An exception leaves the
                // file in place, so the next InitPage tries again; the error is only logged.
                File.Delete(updXmlPath);
            }
            catch (Exception ex)
            { Logger.Report_Error(ex, "ClassName.MethodName"); }
        }
    }
}
