using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ValleMex.GUI.Forms;
using ValleMex.MVP;
using ValleMex.Scanner;
using ValleMex.UI.Pages;
using ValleMex.UI.Popups;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// The driver scan as the user meets it: the real WebForm, Presenter, pages (home.html,
    /// system_scan.html and main.html's popups through the renderer stand-in) and DriversScanner
    /// with the dwc stand-in on a device tree and database the test makes. Each test runs in a child
    /// (InChild), so the scanner's process-wide state (DWC_SYSFS_ROOT) stays there; the class joins
    /// "WebForm" because the children share the output folder's settings.xml.
    /// Devices: a network card without a driver (Missing), a display adapter with an older driver
    /// (OutOfDate), a USB mouse whose driver is current (UpToDate).
    /// </summary>
    [Collection("WebForm")]
    public class DriverScanPageTests
    {
        private const string Network = "Test Network Card";
        private const string Display = "Test Display Adapter";
        private const string Mouse = "Test Mouse";
        private const string WebDriver = "Realtek PCIe GbE Family Controller";
        private const string FolderDriver = "Intel Wireless Bluetooth";

        [Fact]
        public void LaunchScanOnHomeShowsProgressResultsAndTheirButtons()
        {
            InChild.Run(typeof(DriverScanPageTests), nameof(LaunchScanOnHomeInChild));
        }

        [Fact]
        public void SystemScanTabScansAndUpdateFromBehindTheLicenceCheckDownloadsInstallsAndAsksFeedback()
        {
            InChild.Run(typeof(DriverScanPageTests), nameof(SystemScanAndUpdateInChild));
        }

        [Fact]
        public void ClosingWhileUnregisteredShowsTheQuitLightboxWhoseButtonsCancelCompleteOrQuit()
        {
            InChild.Run(typeof(DriverScanPageTests), nameof(QuitLightboxInChild));
        }

        public static void LaunchScanOnHomeInChild()
        {
            var t = new Child();
            t.Start(launchScan: true);
            t.Steps(
                // The launch scan starts once main.html has loaded; it is held at its first device.
                () => t.Frame() == "home.html" && t.Text("scannerState") == "Scanning" && t.Text("progress").EndsWith("%") && t.Visible("btnPause"),
                () => t.Text("missing") == "...",
                // Navigation is refused while the scan runs: the tab stays on home.
                () => t.Do("tabClicked('nav_sys_scan')"),
                () => !t.Presenter.TryNavigateMainPage(Main.Pages.Scanner),
                () => t.Click("btnPause"),
                () => t.Text("scannerState") == "Paused" && t.Visible("btnResume") && !t.Visible("btnPause"),
                () => t.Click("btnResume"),
                () => t.Text("scannerState") == "Scanning" && t.Visible("btnPause") && t.Frame() == "home.html",
                () => t.Click("btnStop") && t.Release(),
                // The stopped scan's thread ends before Rescan (the scanner takes a new scan once its
                // status says stopped, while the old one may still be winding up).
                () => t.Ends == 1 && t.Text("scannerState") == "Scan stopped" && t.Visible("btnRescan") && !t.Visible("btnStop"),
                // Rescan runs to the end: the drivers by category with their states, and the counts.
                () => t.Click("btnRescan"),
                () => t.Text("scannerState") == "Scan completed" && t.Shown("regflw_container"),
                () => t.Text("missing") == "1" && t.Text("outOfDate") == "1" && t.Text("upToDate") == "1",
                () => t.RowState(Network) == "Missing" && t.RowState(Display) == "Out of date" && t.RowState(Mouse) == "Up to date",
                () => t.Eval("frameWindow().document.getElementById('drivers').textContent").Contains("Network Adapters"),
                // Auto-selected: the first out-of-date or missing driver in category order.
                () => t.Visible("driverInfo") && t.Text("driverName") == Display,
                // The scan-end lightbox of an unregistered program; its Cancel closes it.
                () => t.Shown("regflw_state3") && t.Do("regflwClicked(5)") && !t.Shown("regflw_container"),
                // Selecting shows the driver and keeps it selected when the page is redrawn.
                () => t.Do("t_row('" + Network + "').querySelector('.name').click()") && t.Text("driverName") == Network,
                () => { Home.Load(); return t.Text("driverName") == Network; },
                // Ignore removes the driver now and keeps it out of the next scan.
                () => t.Do("t_row('" + Display + "').getElementsByTagName('button')[1].click()"),
                () => t.RowState(Display) == null && t.Text("outOfDate") == "0",
                () => t.Click("btnRescan"),
                () => t.Text("scannerState") == "Scan completed" && t.Shown("regflw_container") && t.Do("regflwClicked(5)"),
                () => t.Text("missing") == "1" && t.RowState(Display) == null && t.Text("outOfDate") == "0",
                // Update on an unregistered program opens the registration (the key popup).
                () => t.Do("t_row('" + Network + "').getElementsByTagName('button')[0].click()"),
                () => t.Shown("popupRegister") && t.Shown("register_state0") && t.Do("HideAllPopups()"),
                // The tray's scan item: back to home and a new scan from there.
                () => t.Do("tabClicked('nav_sys_scan')"),
                () => t.Frame() == "system_scan.html" && t.Text("scannerState") == "Scan completed",
                () => { t.Scans = 0; t.Presenter.StartScanFromTaskBar(); return true; },
                () => t.Frame() == "home.html" && t.Scans == 1 && t.Text("scannerState") == "Scan completed" && t.Text("missing") == "1");
        }

        public static void SystemScanAndUpdateInChild()
        {
            var t = new Child();
            t.Start(launchScan: false);
            string content = Path.Combine(t.ServerFolder, "content");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "net.inf"), "[Version]\n");
            Directory.CreateDirectory(Path.Combine(t.ServerFolder, "drivers"));
            ZipFile.CreateFromDirectory(content, Path.Combine(t.ServerFolder, "drivers", "net-5.0.zip"));
            string category = ((int)DriverCategory.NetworkAdapters).ToString();
            t.Steps(
                () => t.Frame() == "home.html" && t.Do("tabClicked('nav_sys_scan')"),
                () => t.Frame() == "system_scan.html" && t.Text("scannerState") == "Not scanned",
                // Before a scan every category is listed, each under its own name.
                () => t.Eval("frameWindow().document.getElementById('drivers').textContent").Contains("Serial Bus Controllers"),
                () => t.Click("btnScan") && t.Release(),
                () => t.Text("scannerState") == "Scan completed" && t.Text("missing") == "1" && t.RowState(Network) == "Missing",
                () => t.Shown("regflw_container") && t.Do("regflwClicked(5)"),
                // Update on an unregistered program: the registration flow lightbox for that driver.
                () => t.Do("t_row('" + Network + "').getElementsByTagName('button')[0].click()"),
                () => t.Shown("regflw_container") && t.Shown("regflw_state3") && t.Eval("byId('regflw_name').textContent") == Network,
                () => t.Do("regflwClicked(5)"),
                // From just behind the licence check (what UpdateDriverClicked runs for a valid licence).
                () => { UpdateDrivers.GetInstance().StartDriverUpdate(Network, category); return true; },
                () => t.Shown("popupUpdateDriver") && t.Shown("updDrv_state2") && t.Eval("byId('updDrv_device').textContent") == Network,
                // The fix waits for the answer; navigation is refused meanwhile.
                () => t.Scanner.ScannerStatus == ScannerStatus.Fixing && t.Do("tabClicked('nav_home')"),
                () => t.Frame() == "system_scan.html" && t.Do("byId('updDrv_state2').getElementsByTagName('button')[0].click()"),
                () => t.Shown("popupFeedback") && t.Shown("feedback_state0") && t.Eval("byId('feedback_driver').textContent") == Network,
                () => t.RowState(Network) == "Up to date - Updated" && File.Exists(Path.Combine(t.Scanner.DownloadsFolder, "net-5.0", "net.inf")),
                () => t.Do("byId('feedback_state0').getElementsByTagName('button')[0].click()"),
                () => t.Shown("feedback_state1"),
                () => File.ReadAllLines(TestNetwork.LogPath).Any(l => l.StartsWith("POST\t/drivers/") && l.Contains("<Value>UpdateWorked</Value>")),
                () => t.Do("tabClicked('nav_home')"),
                () => t.Frame() == "home.html");
        }

        [Fact]
        public void WebDriversUpdateNowOpensItsMakersPageAndTheUpdateFromWebWindow()
        {
            InChild.Run(typeof(DriverScanPageTests), nameof(UpdateFromWebInChild));
        }

        [Fact]
        public void DesktopFolderDriversInstallOpensTheDesktopAndTheUpdateFromFolderToaster()
        {
            InChild.Run(typeof(DriverScanPageTests), nameof(UpdateFromFolderInChild));
        }

        public static void UpdateFromWebInChild()
        {
            string opened = RegistrationTests.FakeXdgOpen();
            Child t = ScannedWithVendorDrivers();
            UpdateDriverFromWeb window = null;
            string category = ((int)DriverCategory.NetworkAdapters).ToString();
            t.Steps(t.ScanOnSystemScanTab(
                () => { UpdateDrivers.GetInstance().StartDriverUpdate(WebDriver, category); return true; },
                // Update Now: the maker's page goes to the opener and the update-from-web window names the device.
                () => t.Shown("popupUpdateDriver") && t.Shown("updDrv_state3") && t.Do("byId('updDrv_state3').getElementsByTagName('button')[0].click()"),
                () => (window = Application.OpenForms.OfType<UpdateDriverFromWeb>().FirstOrDefault(f => f.Visible)) != null
                      && MainWindow.Eval((WebBrowser)window.Controls[0], "document.getElementById(/deviceName/.source).textContent") == WebDriver,
                () => RegistrationTests.NextOpened(opened, 1) == "http://vendor.invalid/realtek-8168.html",
                () => { ((WebBrowser)window.Controls[0]).Document.GetElementById("close").InvokeMember("click"); return true; },
                () => window.IsDisposed));
        }

        public static void UpdateFromFolderInChild()
        {
            string opened = RegistrationTests.FakeXdgOpen();
            Child t = ScannedWithVendorDrivers();
            string content = Path.Combine(t.ServerFolder, "content");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "bt.inf"), "[Version]\n");
            Directory.CreateDirectory(Path.Combine(t.ServerFolder, "drivers"));
            ZipFile.CreateFromDirectory(content, Path.Combine(t.ServerFolder, "drivers", "intel-bt.zip"));
            TrayNotificationForm toaster = null;
            string category = ((int)DriverCategory.BluetoothDevices).ToString();
            t.Steps(t.ScanOnSystemScanTab(
                () => { UpdateDrivers.GetInstance().StartDriverUpdate(FolderDriver, category); return true; },
                // Install now: the desktop folder goes to the opener and the update-from-folder toaster names the device.
                () => t.Shown("popupUpdateDriver") && t.Shown("updDrv_state2") && t.Do("byId('updDrv_state2').getElementsByTagName('button')[0].click()"),
                () => (toaster = Application.OpenForms.OfType<TrayNotificationForm>().FirstOrDefault(f => f.Visible)) != null
                      && MainWindow.Eval((WebBrowser)toaster.Controls[0], "document.getElementById(/deviceName/.source).textContent") == FolderDriver,
                () => RegistrationTests.NextOpened(opened, 1) == Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                // Its button closes it.
                () => { ((WebBrowser)toaster.Controls[0]).Document.GetElementById("ok").InvokeMember("click"); return true; },
                () => toaster.TaskbarState != TrayNotificationForm.TaskbarStates.visible));
        }

        /// <summary>
        /// A network card whose newer driver is on its maker's web page, and a Bluetooth adapter
        /// without a driver whose package is installed through a desktop folder.
        /// </summary>
        private static Child ScannedWithVendorDrivers()
        {
            var t = new Child();
            t.Start(false, "PCI\\VEN_10EC&DEV_8168|" + WebDriver + "|10.68.815.2023|2023-08-15|http://vendor.invalid/realtek-8168.html|web|0|0|1|2004|\n" +
                           "USB\\VID_8087&PID_0026|" + FolderDriver + "|22.200.0|2023-01-10|/drivers/intel-bt.zip|zip|0|0|1|2005|1,DesktopShortcut,Intel Bluetooth\n");
            DriversScannerTests.WriteFile(t.Devices, "bus/pci/devices/0000:00:04.0/uevent", "DRIVER=r8169\nPCI_CLASS=20000\nPCI_ID=10EC:8168\n");
            DriversScannerTests.WriteFile(t.Devices, "module/r8169/version", "1.0.0\n");
            DriversScannerTests.WriteFile(t.Devices, "bus/usb/devices/1-2/uevent", "PRODUCT=8087/26/1\nTYPE=224/1/1\n");
            return t;
        }

        public static void QuitLightboxInChild()
        {
            var t = new Child();
            t.Start(launchScan: true);
            t.Steps(
                () => t.Text("scannerState") == "Scanning",
                // The window's close button: the lightbox pauses the scan, which is not complete.
                () => t.Do("byId('button_closeApplication').click()"),
                () => t.Shown("regflw_container") && t.Shown("regflw_state2") && t.Scanner.ScannerStatus == ScannerStatus.Paused && t.Form.Visible,
                () => t.Do("regflwClicked(5)"),
                () => t.Scanner.ScannerStatus == ScannerStatus.Scanning && !t.Shown("regflw_container"),
                () => t.Do("byId('button_closeApplication').click()"),
                () => t.Scanner.ScannerStatus == ScannerStatus.Paused && t.Shown("regflw_state2"),
                // Complete Scan resumes it; the scan runs to its end.
                () => t.Do("byId('regflw_state2').getElementsByTagName('button')[0].click()"),
                () => t.Scanner.ScannerStatus == ScannerStatus.Scanning && t.Release(),
                () => t.Text("scannerState") == "Scan completed" && t.Shown("regflw_state3") && t.Do("regflwClicked(5)"),
                () => t.Do("byId('button_closeApplication').click()"),
                () => t.Shown("regflw_state0") && t.Eval("byId('regflw_missing').textContent") == "1",
                // Quit ends the message loop (the application).
                () => t.Do("byId('regflw_state0').getElementsByTagName('button')[1].click()"));
            Assert.Equal(ScannerStatus.ScanCompleted, t.Scanner.ScannerStatus);
            // The quit tracker is sent on its own thread.
            for (int i = 0; i < 50 && !File.ReadAllText(TestNetwork.LogPath).Contains("leadTrackerId=9049"); i++)
                Thread.Sleep(100);
            Assert.Contains("leadTrackerId=9049", File.ReadAllText(TestNetwork.LogPath));
        }

        /// <summary>
        /// One child's program: the window, its presenter and scanner, the device tree, and the
        /// page reached through main.html's script.
        /// </summary>
        private class Child
        {
            private readonly ManualResetEvent _gate = new ManualResetEvent(false);
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "VMPageTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            private WebBrowser _browser;
            private Func<bool>[] _steps;
            public WebForm Form;
            public Presenter Presenter;
            public DriversScanner Scanner;
            public int Scans;
            public int Ends;

            public string ServerFolder
            {
                get { return Path.GetDirectoryName(TestNetwork.LogPath); }
            }

            public string Devices
            {
                get { return Path.Combine(_dir, "sys"); }
            }

            public void Start(bool launchScan, string moreDrivers = "")
            {
                TestNetwork.EnsureStarted();
                Directory.SetCurrentDirectory(Application.StartupPath);
                string sys = DriversScannerTests.WriteDeviceTree(_dir);
                DriversScannerTests.WriteFile(_dir, "drivers.db", "PCI\\VEN_8086&DEV_1234|" + Network + "|5.0|2023-05-05|/drivers/net-5.0.zip|zip|0|0|1|11|\n" +
                                          "PCI\\VEN_10DE&DEV_5678|" + Display + "|2.0|2024-01-01|/drivers/vga-2.0.zip|zip|0|0|1|22|\n" +
                                          "USB\\VID_046D&PID_C52B|" + Mouse + "|3.0|2022-02-02|/drivers/mouse-3.0.zip|zip|0|0|1|31|\n" + moreDrivers);
                Environment.SetEnvironmentVariable("DWC_SYSFS_ROOT", sys);

                Form = new WebForm();
                _browser = (WebBrowser)Form.Controls[0];
                Presenter = (Presenter)Form.Presenter;
                Scanner = (DriversScanner)typeof(Presenter).GetField("_scanner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Presenter);
                Scanner.DatabaseFile = Path.Combine(_dir, "drivers.db");
                Scanner.IgnoreListFile = Path.Combine(_dir, "ignored.xml");
                Scanner.DownloadsFolder = Path.Combine(_dir, "downloads");
                // The first scan is held at its first device until Release.
                Scanner.ScanStarted += (s, e) => Scans++;
                Scanner.ScanAborted += (s, e) => Ends++;
                Scanner.ScanCompleted += (s, e) => Ends++;
                Scanner.ScanProgressCallback += (s, e) => _gate.WaitOne();
                // As CustomApplicationContext does before the message loop runs.
                if (launchScan)
                    Presenter.StartScanOnLaunch(false);
                else
                    Presenter.DisableScanOnLaunch();
            }

            /// <summary>
            /// The System Scan tab's scan run to its end, its lightbox closed, then the steps.
            /// </summary>
            public Func<bool>[] ScanOnSystemScanTab(params Func<bool>[] steps)
            {
                return new Func<bool>[]
                {
                    () => Frame() == "home.html" && Do("tabClicked('nav_sys_scan')"),
                    () => Frame() == "system_scan.html" && Click("btnScan") && Release(),
                    () => Text("scannerState") == "Scan completed" && Shown("regflw_container") && Do("regflwClicked(5)"),
                }.Concat(steps).ToArray();
            }

            /// <summary>
            /// Runs the steps in the message loop, each until it holds, in order.
            /// </summary>
            public void Steps(params Func<bool>[] steps)
            {
                _steps = steps;
                int step = 0;
                try
                {
                    InChild.RunInMessageLoop(() => () =>
                    {
                        while (step < steps.Length && _browser.Document != null && steps[step]())
                            step++;
                        return step == steps.Length;
                    }, 60000);
                    // The page as it ends, for the record (shown when the child is run by hand).
                    Console.WriteLine(SafePageText());
                }
                catch (Exception e)
                {
                    throw new Exception("at step " + step + ", page: " + SafePageText(), e);
                }
                finally
                {
                    _gate.Set();
                    Environment.SetEnvironmentVariable("DWC_SYSFS_ROOT", null);
                    Directory.Delete(_dir, true);
                }
            }

            private string SafePageText()
            {
                try { return Eval("frameWindow().location.pathname + ': ' + frameWindow().document.body.textContent.replace(/\\s+/g, ' ')"); }
                catch (Exception e) { return e.Message; }
            }

            public bool Release()
            {
                _gate.Set();
                return true;
            }

            public string Eval(string script)
            {
                return MainWindow.Eval(_browser, script);
            }

            public bool Do(string script)
            {
                if (Eval("typeof t_row") != "function")
                    Eval("window.t_row = function (n) { var rows = frameWindow().document.querySelectorAll('.driver'); for (var i = 0; i < rows.length; i++) { if (rows[i].querySelector('.name').textContent == n) return rows[i]; } return null; }");
                Eval(script);
                return true;
            }

            public string Frame()
            {
                string path = Eval("frameWindow().location.pathname");
                return path.Substring(path.LastIndexOf('/') + 1);
            }

            public string Text(string id)
            {
                return Eval("frameWindow().document.getElementById('" + id + "').textContent");
            }

            public bool Visible(string id)
            {
                return Eval("frameWindow().document.getElementById('" + id + "').className") != "hide";
            }

            public bool Click(string id)
            {
                return Do("frameWindow().document.getElementById('" + id + "').click()");
            }

            /// <summary>
            /// main.html's popups: shown unless their style says display none.
            /// </summary>
            public bool Shown(string id)
            {
                return !Regex.IsMatch(Eval("byId('" + id + "').getAttribute('style')"), @"display\s*:\s*none");
            }

            /// <summary>
            /// The state text of the driver's row on the page, null when the page lists no such driver.
            /// </summary>
            public string RowState(string name)
            {
                Do("0");
                string state = Eval("t_row('" + name + "') ? t_row('" + name + "').querySelector('.state').textContent : ''").Trim();
                return state == "" ? null : state;
            }
        }
    }
}
