/*
 * Drives the download-and-install popup for the driver being updated and holds the scanner's fix
 * progress while the user answers a prompt. A lazily created single instance subscribes to the
 * scanner's fix events in InitPage, and StartDriverUpdate picks the driver and either starts the
 * fix or shows a web update. Progress callbacks redraw the popup and then wait on a
 * ManualResetEvent, which the prompts reset to hold the fix and the button handlers set to let it
 * continue. Each popup change is an UpdateData object serialized to JSON and sent to the view's
 * Popups domain.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ValleMex.GUI.Forms;
using ValleMex.Language;
using ValleMex.MVP;
using ValleMex.Scanner;
using ValleMex.Toasters;
using ValleMex.UI.Pages;
using ValleMex.UserSettings;
using Newtonsoft.Json;


namespace ValleMex.UI.Popups
{
    public class UpdateDrivers
    {
        /// <summary>
        /// Read from settings once when the type is initialized and not re-read afterwards.
        /// </summary>
        public  static string LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();
        public enum Buttons
        {
            DownloadingOpen,
            DownloadingCancel,
            InstallNowYes,
            InstallNowNo,
            CancelDownloadYes,
            CancelDownloadNo,
            UpdateNowWeb
        }

        public enum State
        {
            Downloading,
            CancelDownload,
            InstallNow,
            WebUpdate,
            CancelInstall
        }

        public class UpdateData
        {
            public string Percentage;
            public string FileName;
            public string CompleteFileName;
            public string DownloadFolder;
            public string DownloadFolderFullPath;
            public string TimeLeft;
            public string TransferRate;
            public string DeviceName;
            public State State;
            public DriverFileType FileType;
        }

        private static IMainView _view;
        private const string Domain = "Popups";
        private const string UpdateDriverModel = "UpdateDriverModel";
        private const string SetMethod = "set";
        private const string HideAllMethod = "hide";
        private static UpdateDrivers _this;
        private static DriversScanner _scanner;
     /// <summary>
     /// Starts signaled, so progress callbacks pass straight through until a prompt resets it;
     /// while it is reset, the thread raising the callback blocks in WaitOne.
     /// </summary>
     private readonly  ManualResetEvent _pauseFixProgress = new  ManualResetEvent(true);

            /// <summary>
            /// Fix state seen in the previous progress callback; the install prompt appears only on
            /// a change from Downloading to ReadyToInstall.
            /// </summary>
            DriverFixState _previousState;
        /// <summary>
        /// Last reported percentage, reset to 0 when a fix starts and reused when a prompt goes
        /// back to the progress view.
        /// </summary>
        private int _percentage;
        private  Driver _driverUnderUpdate;
        private  UpdateDrivers() {}

        public Driver DriverUnderUpdate
        {
            get
            {
                return _driverUnderUpdate;
            }
        }
    

    public static void InitPage(IMainView view, DriversScanner scanner)
    {
        _view = view;
        _scanner = scanner;
        // The handlers belong to the shared instance from GetInstance, so calling InitPage again
        // subscribes them a second time.
        _scanner.FixCompleted += GetInstance().ScannerOnFixCompleted;
        _scanner.FixAborted += GetInstance().ScannerOnFixAborted;
        _scanner.FixStarted += GetInstance().ScannerOnFixStarted;
        _scanner.FixProgressCallback += GetInstance().ScannerOnFixProgressCallback;

    }

    private void ScannerOnFixProgressCallback(object sender, System.ComponentModel.ProgressChangedEventArgs e)
    {
        var percentage = e.ProgressPercentage;
        // The progress UserState is taken to be the Driver being fixed, and it replaces the
        // current driver on each callback.
        _driverUnderUpdate = ((Driver) e.UserState);

        if (_previousState == DriverFixState.Downloading && DriverUnderUpdate.FixState == DriverFixState.ReadyToInstall)
        {
            ShowReadyToInstall(DriverUnderUpdate, percentage);
        }
        else if (DriverUnderUpdate.FixState == DriverFixState.Downloading && _scanner.ScannerStatus != ScannerStatus.DownloadingCanceled)
        {
            // Only a rise redraws the view; for example, 40 after 40 is skipped while 41 is shown,
            // and a canceled download draws nothing.
            if (percentage > _percentage)
            {
                ShowDownloading(DriverUnderUpdate, percentage);
            }
        }

        // Recorded even when nothing was drawn, so the next callback compares against this one.
        _previousState = DriverUnderUpdate.FixState;
        _percentage = percentage;
        // Blocks here while the install or cancel prompt is open, holding the fix until a button
        // handler calls Set.
        _pauseFixProgress.WaitOne();
    }

    private void ScannerOnFixStarted(object sender, EventArgs eventArgs)
    {
        _percentage = 0;
    }

    private void ScannerOnFixAborted(object sender, EventArgs eventArgs)
    {
        ClosePopups();
    }

    private void ScannerOnFixCompleted(object sender, EventArgs eventArgs)
    {
        ClosePopups();
    }

    public void PageClicked(Buttons button)
    {
        switch (button)
        {
            case Buttons.DownloadingCancel:
                UserWantsToCancelDownload();
                break;
            case Buttons.DownloadingOpen:
                UserWantsToOpenInstaller();
                break;
            case Buttons.CancelDownloadYes:
                if (DriverUnderUpdate != null)
                {
                    DriverUnderUpdate.Fix = false;
                }
                UserCanceledDownload(true);
                break;
            case Buttons.CancelDownloadNo:
                UserCanceledDownload(false);
                break;
            case Buttons.InstallNowYes:
                UserWantsToInstallNow(true);
                break;
            case Buttons.InstallNowNo:
                UserWantsToInstallNow(false);
                break;
            case Buttons.UpdateNowWeb:
                NavigateToWebPageAndShowToaster();
                break;
        }
    }

    private void UserWantsToOpenInstaller()
    {
        InstallDriver();
    }

    private void NavigateToWebPageAndShowToaster()
    {
        // Does nothing for drivers without a new website URL; otherwise it opens that URL and
        // constructs UpdateDriverFromWeb with the driver's name without keeping the object.
        if (!DriverUnderUpdate.UseNewDriverWebsiteUrl) 
            return;
        Presenter.OpenUrlInBrowser(DriverUnderUpdate.NewDriverWebsiteUrl);
        new UpdateDriverFromWeb(DriverUnderUpdate.Name);
    }

    public void UserWantsToCancelDownload()
    {
        // While downloading, the fix is held and a confirmation replaces the progress view. Once
        // the driver is ready to install, the fix is stopped, the held callback released and the
        // popup closed. Any other state does nothing.
        if (DriverUnderUpdate.FixState == DriverFixState.Downloading)
        {
            _pauseFixProgress.Reset();
            Load(State.CancelDownload, DriverUnderUpdate, _percentage);
        }
        else if (DriverUnderUpdate.FixState == DriverFixState.ReadyToInstall)
        {
            _scanner.StopFix();
            _pauseFixProgress.Set();
            ClosePopups();
        }
    }

    public void UserCanceledDownload(bool cancel)
    {
        // Both answers release the held callback afterwards; confirming closes the popup and stops
        // the fix, while declining redraws progress at the last percentage.
        if (cancel)
        {
            ClosePopups();
            _scanner.StopFix();
        }
        else
        {
            ShowDownloading(DriverUnderUpdate, _percentage);
        }
        _pauseFixProgress.Set();
    }

    public void UserWantsToInstallNow(bool continueInstall)
    {
        // Declining shows the Downloading view again but does not set the event, so a callback
        // held by ShowReadyToInstall keeps waiting.
        if (!continueInstall)
        {
            Load(State.Downloading, DriverUnderUpdate, _percentage);
        }
        else
        {
            InstallDriver();
        }
    }

    private void InstallDriver()
    {
        // A non-empty desktop shortcut name selects the folder route; an empty one goes to
        // InstallExeFile, which only releases the fix and closes the popup.
        if (DriverUnderUpdate.DesktopShortcutName != string.Empty)
        {
            InstallFromFolder();
        }
        else 
        {
            InstallExeFile();
        }
    }

    private void InstallFromFolder()
    {
        // The held callback is released and the popup closed before UpdateDriverFromFolder is
        // constructed and the desktop folder path is passed to OpenUrlInBrowser.
        _pauseFixProgress.Set();
        ClosePopups();

        var data = new UpdateDriverFromFolder.ModelData
        {
            DeviceName = DriverUnderUpdate.Name
        };
        new UpdateDriverFromFolder(data);
        Presenter.OpenUrlInBrowser(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
    }

    public void ShowDownloading(Driver driver, int percentage)
    {
        if (driver.FileType == DriverFileType.Web)
        {
            Load(State.WebUpdate, driver, percentage);
        }
        else 
        {
            Load(State.Downloading, driver, percentage);
        }
    }

    public void ShowReadyToInstall(Driver driver, int percentage)
    {
        _pauseFixProgress.Reset();
        Load(State.InstallNow, driver, percentage);
    }

    public void InstallExeFile()
    {
        _pauseFixProgress.Set();
        ClosePopups();
    }

    public static UpdateDrivers GetInstance()
    {
        // Created on the first call; InitPage goes through it, so the event handlers and callers
        // share one instance.
        return _this ?? (_this = new UpdateDrivers());

    }

        public void Load(State state, Driver driver, int progress)
        {
            // Long text is shortened for display while the full values are kept: a 45-character
            // file name becomes its first 37 characters plus five dots, paths are cut at 50, and
            // device names are cut at 30 with four dots.
            var updateData = new UpdateData
            {
                Percentage = progress.ToString(),
                FileName = driver.FileName.Length > 37 ? driver.FileName.Substring(0,37) +"....." : driver.FileName,
                CompleteFileName = driver.FileName,
                DownloadFolder = driver.DriverDownloadPath.Length > 50 ? driver.DriverDownloadPath.Substring(0, 50) + "....." : driver.DriverDownloadPath,
                    DownloadFolderFullPath= driver.DriverDownloadPath,
                TimeLeft = driver.DownloadEstimate,
                TransferRate = driver.DownloadTransferRate,
                DeviceName = driver.Name.Length > 30 ? driver.Name.Substring(0, 30) + "...." : driver.Name,
                State = state,
                FileType = driver.FileType
            };
            _view.InvokeObjectMethodOnDomain(Domain, UpdateDriverModel, SetMethod, JsonConvert.SerializeObject(updateData));
            
        }

        public void ClosePopups()
        {
            _view.InvokeObjectMethodOnDomain(Domain, UpdateDriverModel, HideAllMethod, "");
        }

        public void StartDriverUpdate(string name, string category)
    {

            try
            {
                // The category is parsed as a 16-bit number and cast to DriverCategory; Find
                // returns null when no name matches, and the exception that follows is logged
                // below.
                _driverUnderUpdate =
                    _scanner.DetectedDrivers[(DriverCategory) Convert.ToInt16(category)].Find(driver => driver.Name == name);

                // For an unplugged device the user must confirm with OK; any other answer returns
                // with the driver selected but no fix started.
                if (_driverUnderUpdate.Unplugged)
                {
                    var message = translate.getLangString("Driver Whiz has detected that your ",LanguageCode) + _driverUnderUpdate.Name + translate.getLangString(" is not connected to your computer. Please plug in your ",LanguageCode) + _driverUnderUpdate.Name + translate.getLangString(" now. Once you have plugged in your device, click “OK” to start the driver update.",LanguageCode) + Environment.NewLine +
                                  translate.getLangString("Please follow all instructions provided during the update process.",LanguageCode);
                    var result = SystemScan.ShowMessageBox(message, "Driver Whiz",MessageBoxButtons.OKCancel);
                    if (result != DialogResult.OK)
                    return;
                }
                DriverUnderUpdate.Fix = true;
                DriverUnderUpdate.FixState = DriverFixState.Downloading;

                // Drivers with a new website URL are marked Web and shown the WebUpdate view
                // without starting the scanner's fix; the others start the fix, whose progress
                // callbacks then drive the popup.
                if (DriverUnderUpdate.UseNewDriverWebsiteUrl)
                {
                    DriverUnderUpdate.FileType = DriverFileType.Web;
                    Load(State.WebUpdate, DriverUnderUpdate, _percentage);
                }
                else
                {
                    _scanner.StartFix();    
                }
                
            }
            catch (Exception ex)
            {
                Utils.Logger.Report_Error(ex, "UpdateDrivers.StartDriverUpdate");
            }
    }
}
}
