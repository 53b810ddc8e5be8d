/*
 * Decides when toasters appear and go away. It listens for finished scans, completed fixes and
 * ignored drivers, builds the list of drivers to offer and skips those dismissed before. It keeps
 * at most one toaster visible by hiding the previous one when a new one reports itself through
 * OnToasterShow. Scan results are offered only after a single-device scan or when
 * IsDailySecretScan was set. Init and SetNotifyIcon must run before the handlers and show methods.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ValleMex.Language;
using ValleMex.MVP;
using ValleMex.Scanner;
using ValleMex.Toasters;
using ValleMex.Trackers;
using JetBrains.Annotations;
using DriverScanner = ValleMex.Scanner.DriversScanner;
using ValleMex.UserSettings;
#endregion

namespace ValleMex.UI.Toasters
{
    class ToastersManager : IToasters
    {
        private static ToastersManager _this;
        /// <summary>
        /// Set by callers before a scan so that its results are offered; cleared once that scan's
        /// completion is handled.
        /// </summary>
        public bool IsDailySecretScan { get; set; }

        private ToastersManager(){}

        public static ToastersManager GetInstance()
        {
            if (_this == null)
            {
                _this = new ToastersManager();
            }
            return _this;
        }

        #region Members

        private NotifyIcon _notifyIcon;
        private DriverScanner _scanner;
        private IMainView _view;
        private BaseToaster _currentVisibleToaster;

        #endregion

        public void Init(DriverScanner scanner, IMainView view)
        {
            _scanner = scanner;
            _view = view;
            _scanner.ScanCompleted += OnScanCompleteEventHandler;
            _scanner.FixCompleted += OnFixCompleteEventHandler;
            // Fixes and ignores both lead to HideDriverInToaster, which trims or closes the
            // visible toaster.
            Pages.SystemScan.DriverIgnored += OnDriverIgnored;

        }

        private void OnDriverIgnored(Driver driverIgnored)
        {           
            HideDriverInToaster(driverIgnored);      
        }

        private void OnFixCompleteEventHandler(object sender, EventArgs e)
        {
            // The fixed driver is taken as SystemScan's LastClickedDriver; when that is null, the
            // visible toaster is closed outright.
            HideDriverInToaster(Pages.SystemScan.LastClickedDriver);
        }

        /// <summary>
        /// Read from settings once during type initialization, not for each balloon. Being a public
        /// field, it changes only when something assigns it.
        /// </summary>
        public static string LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();
        /// <summary>
        /// Callback method when a scan is completed.
        /// Will go over the list of detected drivers, if the list is not empty will
        /// show the "available updates" toaster.
        /// </summary>
        public void OnScanCompleteEventHandler(object sender, EventArgs e)
        {
            
            try
            {
                if (!_scanner.IsSingleDeviceScan && !IsDailySecretScan)
                {
                    return;
                }
                // The scanner raises this on its worker thread: the toaster forms are made on the
                // window's thread, whose message loop runs them.
                var window = _view as Control;
                if (window != null && window.InvokeRequired)
                {
                    // This return skips the flag reset at the end, so IsDailySecretScan stays set
                    // for the queued call, which passes the first check again on the window's
                    // thread.
                    window.BeginInvoke((Action)(() => OnScanCompleteEventHandler(sender, e)));
                    return;
                }

                var driversToOffer = new List<Driver>();
                foreach (var driverList in _scanner.DetectedDrivers.Values)
                {
                    driversToOffer.AddRange(driverList);
                }
                // Remove all ignored and non needed drivers
                driversToOffer.RemoveAll(driver => driver.Ignore || driver.ScanState == DriverScanState.DriverFound);
                if (_scanner.IsSingleDeviceScan)
                {
                    // Remove all non USB devices, only when running single device
                    driversToOffer.RemoveAll(driver => !driver.IsDetectedUSBDevice);
                }

                // Bail if all drivers are up to date.
                if (driversToOffer.Count == 0)
                {
                    IsDailySecretScan = false;
                    return;
                }
                if (_scanner.IsSingleDeviceScan)
                {
                    // Show the "Update Available" toaster
                    ShowInstallAvailable(driversToOffer[0], drv => Pages.SystemScan.UpdateDriverClicked(drv.Name, ((short)drv.Category).ToString(), Pages.SystemScan.UpdateClickSource.Toaster2));
                }
                else
                {
                    // Show the "Update Available" toaster
                    ShowUpdatesAvailable(driversToOffer, drv => Pages.SystemScan.UpdateDriverClicked(drv.Name, ((short)drv.Category).ToString(), Pages.SystemScan.UpdateClickSource.Toaster3));
                }
               
            }
            catch (Exception ex)
            {
                Utils.Logger.Report_Error(ex, "ToasterManager.OnScanCompleteEventHandler");
            }
            // Reached after a toaster was offered or an exception was logged, but not on the early
            // returns above.
            IsDailySecretScan = false;
        }

        public void SetNotifyIcon(NotifyIcon notify)
        {
            _notifyIcon = notify;
        }

        public void ShowBalloon(string deviceUniqueId)
        {
            string balloonText = translate.getLangString("Driver Whiz has detected that an ", LanguageCode);
            balloonText += translate.getLangString("Unknown", LanguageCode);
            balloonText += translate.getLangString(" USB device has been connected to your computer and is currently searching for the latest driver.", LanguageCode);
            // The timeout is 5000 milliseconds. The title is fixed; only the text is translated,
            // in three pieces, into LanguageCode. Without SetNotifyIcon this throws.
            _notifyIcon.ShowBalloonTip(5000, "Driver Whiz", balloonText,ToolTipIcon.Info);
        }

        public void ShowInstallAvailable([NotNull] Driver driver, Action<Driver> installClickedAction)
        {
            try
            {
                // Hides and re-shows the tray icon before the dismissed check, so this happens
                // even when no toaster follows. Without SetNotifyIcon it throws, the error is
                // logged and no toaster is made.
                _notifyIcon.Visible = false;
                _notifyIcon.Visible = true;
                if (Dismissed.Instance.IsDismissed(driver))
                {
                    return;
                }
                // The constructor calls OnToasterShow, so this toaster replaces any visible one
                // before its events are attached.
                var installAvailable = new InstallAvailable(driver, OnToasterShow, OnToasterHide);
                installAvailable.DismissClicked +=
                    drv =>
                        {
                            Dismissed.Instance.Dismiss(drv);
                            // Here the category is passed as the enum's ToString text.
                            Pages.SystemScan.IgnoreDriverClicked(drv.Name, drv.Category.ToString(), false);

                        };
                installAvailable.InstallNowClicked += installClickedAction;
            }
            catch (Exception ex)
            {
                Utils.Logger.Report_Error(ex, "ToastersManager.ShowInstallAvailable");
            }
        }

        public void ShowUpdatesAvailable([NotNull] List<Driver> drivers, Action<Driver> updateClicked)
        {

            try
            {
                // This holds the drivers not yet dismissed; if every one is
                // dismissed, no toaster is shown.
                List<Driver> notDismissed = drivers.FindAll(drv => !Dismissed.Instance.IsDismissed(drv));
                if (notDismissed.Count == 0)
                {
                    return;
                }
                var updatesAvailable = new UpdatesAvailable(notDismissed, OnToasterShow, OnToasterHide);
                Utils.Logger.Report_Custom("Toaster- Show Toaster Popup",Links.ToasterDisplayTracker);
                updatesAvailable.DismissClicked +=
                    drv =>
                        {
                            Dismissed.Instance.Dismiss(drv);
                            Pages.SystemScan.IgnoreDriverClicked(drv.Name, ((short)drv.Category).ToString(), false);
                            Pages.Home.Load();

                        };
                updatesAvailable.InstallNowClicked += updateClicked;
            }
            catch (Exception ex)
            {
                Utils.Logger.Report_Error(ex, "ToastersManager.ShowUpdatesAvailable");
            }
        }

        #region Helpers

        private void OnToasterShow(BaseToaster toaster)
        {
            // Hide does not call the old toaster's onHide, so OnToasterHide is called directly
            // before the new toaster is recorded.
            if (_currentVisibleToaster != null)
            {
                _currentVisibleToaster.Hide();
                OnToasterHide();
            }
            _currentVisibleToaster = toaster;
        }

        private void OnToasterHide()
        {
            _currentVisibleToaster = null;
        }

        private void HideDriverInToaster(Driver driverToHide)
        {

            if (_currentVisibleToaster == null)
            {
                return;
            }

            var updatesAvailable = _currentVisibleToaster as UpdatesAvailable;

            // For a list toaster, a driver leaves only if its fix succeeded or it is now ignored;
            // otherwise the toaster stays as it is. Any other toaster, or a null driver, closes
            // the visible toaster, so a single-driver toaster closes after any fix, whatever its
            // result.
            if (updatesAvailable != null && driverToHide!=null)
            {
                if (driverToHide.FixState == DriverFixState.FixCompletedSuccessfully ||
                    driverToHide.Ignore )
                {
                    updatesAvailable.HideDriver(driverToHide);
                }
                return;
            }
            else
            {
                _currentVisibleToaster.Hide();
                OnToasterHide();
            }
        }
        #endregion
    }
}
