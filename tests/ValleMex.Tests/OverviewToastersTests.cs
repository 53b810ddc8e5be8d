/*
 * Runs the program's last flows end to end, each in a child process. A test builds a device tree
 * under the temp folder, points DWC_SYSFS_ROOT at it and creates a WebForm inside
 * InChild.RunInMessageLoop. The returned check advances a step counter on each tick and returns
 * true once the expected state shows up. Network effects are read from TestNetwork's log through
 * Hits. Finally blocks clear dismissed drivers and stored ids and delete the tree. The
 * single-instance test runs a separate process and uses its stdin and stdout as a handshake.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValleMex.AppMutex;
using ValleMex.GUI.Forms;
using ValleMex.Trackers;
using ValleMex.UI.Pages;
using ValleMex.UserSettings;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// The last jobs of the program, each in a child process (InChild) with the real WebForm and
    /// its Presenter: the daily hidden scan and its updates-available toaster, a USB arrival and its
    /// install-available toaster, the Overview tab, the single-instance
    /// lock and the messages a second launch sends, the stored launch ids and the question form. Scans run on a device tree the test makes (DWC_SYSFS_ROOT) against the
    /// program's drivers.db in the output folder.
    /// </summary>
    [Collection("WebForm")]
    public class OverviewToastersTests
    {
        /// <summary>
        /// Names the scans are expected to report for the two cards FakeDevices writes; the tests
        /// look for them in toaster rows, the dismissed-driver setting and the question log.
        /// </summary>
        private const string MissingName = "Intel(R) PRO/1000 MT Network Connection";
        private const string OutOfDateName = "Realtek PCIe GbE Family Controller";

        /// <summary>
        /// A network card without a driver and one with an old driver, both in drivers.db.
        /// </summary>
        private static string FakeDevices()
        {
            // A GUID in "N" form gives each run its own folder; every caller deletes it
            // recursively in its finally block.
            string sys = Path.Combine(Path.GetTempPath(), "vm-devices-" + Guid.NewGuid().ToString("N"));
            // This uevent has no DRIVER= line, so it is the card without a driver; the next card
            // names r8169, whose module version of "1.0" is older than drivers.db's.
            DriversScannerTests.WriteFile(sys, "bus/pci/devices/0000:00:03.0/uevent", "PCI_CLASS=20000\nPCI_ID=8086:100E\n");
            DriversScannerTests.WriteFile(sys, "bus/pci/devices/0000:00:04.0/uevent", "DRIVER=r8169\nPCI_CLASS=20000\nPCI_ID=10EC:8168\n");
            DriversScannerTests.WriteFile(sys, "module/r8169/version", "1.0\n");
            // Set in this child process only, and before any WebForm exists, so every scan started
            // later reads the fake tree.
            Environment.SetEnvironmentVariable("DWC_SYSFS_ROOT", sys);
            // Makes files opened by relative path, such as drivers.db, resolve in the output
            // folder.
            Directory.SetCurrentDirectory(Application.StartupPath);
            return sys;
        }

        /// <summary>
        /// Returns "" before the first request has been logged, so the polled conditions stay false
        /// instead of throwing on a missing file.
        /// </summary>
        private static string Hits()
        {
            return File.Exists(TestNetwork.LogPath) ? File.ReadAllText(TestNetwork.LogPath) : "";
        }

        [Fact]
        public void DailyScanShowsTheToasterWhoseButtonsAct()
        {
            // The child process keeps the environment variable, current directory and singleton
            // state this test changes away from the test host.
            InChild.Run(typeof(OverviewToastersTests), nameof(DailyScanInChild));
        }

        public static void DailyScanInChild()
        {
            // The log must be listening before the form starts sending tracker requests.
            TestNetwork.EnsureStarted();
            string sys = FakeDevices();
            try
            {
                WebForm form = null;
                TrayNotificationForm toaster = null;
                WebBrowser page = null;
                string rows = null, first = null;
                // 0 waits for the toaster, 1 follows the first Dismiss, 2 follows Update and Not
                // now.
                int step = 0;
                // /button/.source evaluates to the string "button" in JavaScript, so this counts
                // the toaster page's button elements.
                Func<string> buttons = () => MainWindow.Eval(page, "document.getElementsByTagName(/button/.source).length");
                // The setup lambda runs once on the UI loop; the check it returns is called again
                // on later ticks until it returns true, with 60000 ms as the limit.
                InChild.RunInMessageLoop(() =>
                {
                    form = new WebForm();
                    // What CustomApplicationContext does for -dailyScan
                    form.Presenter.StartScanOnLaunch(true);
                    return () =>
                    {
                        // Two rows with Update and Dismiss each, plus Not now, make 5 buttons;
                        // waiting for "5" ensures both rows are rendered before anything is
                        // clicked.
                        if (step == 0 && (toaster = Application.OpenForms.OfType<TrayNotificationForm>().FirstOrDefault(f => f.Visible)) != null
                            && (page = (WebBrowser)toaster.Controls[0]).Document != null && buttons() == "5")
                        {
                            // The scan ran hidden: the main window never came up.
                            Assert.False(form.Visible);
                            rows = page.Document.GetElementById("driverRows").InnerText;
                            Assert.Contains(MissingName, rows);
                            Assert.Contains(OutOfDateName, rows);
                            // Button [1] is the Dismiss of whichever row comes first, so the name
                            // listed earlier is the one that must be dismissed. For example, if
                            // the card without a driver is listed first, first is MissingName.
                            first = rows.IndexOf(MissingName) < rows.IndexOf(OutOfDateName) ? MissingName : OutOfDateName;
                            // Buttons: per row Update, Dismiss; then Not now. Dismiss the first driver.
                            MainWindow.Eval(page, "document.getElementsByTagName(/button/.source)[1].click()");
                            step = 1;
                        }
                        else if (step == 1 && buttons() == "3" && Hits().Contains("leadTrackerId=9629"))
                        {
                            // The step advanced only once one row was gone (2 + 1 = 3 buttons) and
                            // the tracker hit was logged. The dismissed name must now be stored in
                            // DismissedDrivers and absent from the rows.
                            Assert.Contains(first, GeneralSettings.GetInstance().DismissedDrivers.Value);
                            Assert.DoesNotContain(first, page.Document.GetElementById("driverRows").InnerText);
                            // Update on the remaining driver goes to the update flow; Not now slides the toaster away.
                            MainWindow.Eval(page, "document.getElementsByTagName(/button/.source)[0].click()");
                            // Not now is found by its id, so it does not depend on where it sits
                            // in the button order.
                            page.Document.GetElementById("notNow").InvokeMember("click");
                            // The run ends when the Update hit is logged, the toaster has left its
                            // visible taskbar state and the report containing system_info has
                            // arrived.
                            step = 2;
                        }
                        // The toaster's report arrives whole, past the "#" of its app_version.
                        return step == 2 && Hits().Contains("leadTrackerId=9619") && toaster.TaskbarState != TrayNotificationForm.TaskbarStates.visible
                            && Hits().Contains("system_info");
                    };
                }, 60000);
            }
            finally
            {
                // Both the setting and ignored_drivers.xml are cleared, or the dismissed card
                // would stay hidden from the scans of later tests.
                GeneralSettings.GetInstance().DismissedDrivers.Value = "";
                File.Delete(Path.Combine(Application.StartupPath, "ignored_drivers.xml"));
                Directory.Delete(sys, true);
            }
        }

        [Fact]
        public void DailyScanWithNothingToOfferEndsTheDailyScan()
        {
            // Runs in a child process so the shared ToastersManager singleton starts fresh.
            InChild.Run(typeof(OverviewToastersTests), nameof(DailyScanNothingToOfferInChild));
        }

        public static void DailyScanNothingToOfferInChild()
        {
            TestNetwork.EnsureStarted();
            // Only the Realtek card, with drivers.db's version of its driver
            string sys = FakeDevices();
            // Removing the first card's folder leaves only the card that has a driver.
            Directory.Delete(Path.Combine(sys, "bus/pci/devices/0000:00:03.0"), true);
            // An equal version means the remaining driver is not out of date, so the scan finds
            // nothing to offer.
            DriversScannerTests.WriteFile(sys, "module/r8169/version", "10.68.815.2023\n");
            try
            {
                // The manager's singleton is obtained by reflection through its GetInstance
                // method, and its IsDailySecretScan property is read the same way below.
                object manager = typeof(WebForm).Assembly.GetType("ValleMex.UI.Toasters.ToastersManager").GetMethod("GetInstance").Invoke(null, null);
                InChild.RunInMessageLoop(() =>
                {
                    new WebForm().Presenter.StartScanOnLaunch(true);
                    // The scan's end clears the daily flag, so a later ordinary scan shows no toaster.
                    return () => !(bool)manager.GetType().GetProperty("IsDailySecretScan").GetValue(manager);
                }, 60000);
                // Once the flag has cleared, no toaster may have been shown.
                Assert.DoesNotContain(Application.OpenForms.OfType<TrayNotificationForm>(), f => f.Visible);
            }
            finally
            {
                Directory.Delete(sys, true);
            }
        }

        [Fact]
        public void UsbArrivalScansTheDeviceAndOffersItsDriver()
        {
            InChild.Run(typeof(OverviewToastersTests), nameof(UsbArrivalInChild));
        }

        public static void UsbArrivalInChild()
        {
            TestNetwork.EnsureStarted();
            // Both fake cards stay present, so the last assertion can show that a USB arrival
            // offers only the arrived device.
            string sys = FakeDevices();
            // A USB receiver whose driver is older than drivers.db's
            DriversScannerTests.WriteFile(sys, "bus/usb/devices/1-1/uevent", "DRIVER=usb\nPRODUCT=46d/c52b/1201\nTYPE=0/0/0\n");
            // The interface entry names usbhid, whose module version of "1.0" below is the old
            // driver being checked.
            DriversScannerTests.WriteFile(sys, "bus/usb/devices/1-1/1-1:1.0/uevent", "DRIVER=usbhid\nINTERFACE=3/1/2\n");
            DriversScannerTests.WriteFile(sys, "module/usbhid/version", "1.0\n");
            // Declared outside the try so the finally block can free the buffer.
            IntPtr arrival = IntPtr.Zero;
            try
            {
                WebForm form = null;
                WebBrowser page = null;
                TrayNotificationForm toaster = null;
                bool dismissed = false;
                InChild.RunInMessageLoop(() =>
                {
                    form = new WebForm();
                    // CustomApplicationContext hands the manager its tray icon.
                    object manager = typeof(WebForm).Assembly.GetType("ValleMex.UI.Toasters.ToastersManager").GetMethod("GetInstance").Invoke(null, null);
                    manager.GetType().GetMethod("SetNotifyIcon").Invoke(manager, new object[] { new NotifyIcon() });
                    // What Windows sends the window when a USB device arrives (WM_DEVICECHANGE)
                    var device = new WebForm.DEV_BROADCAST_DEVICEINTERFACE { DeviceType = 5, Name = @"\\?\USB#VID_046D&PID_C52B#1" };
                    // Size is filled in from the struct's marshalled size, and a buffer of that
                    // size receives a copy of the struct to serve as the message's lParam.
                    device.Size = System.Runtime.InteropServices.Marshal.SizeOf(device);
                    arrival = System.Runtime.InteropServices.Marshal.AllocHGlobal(device.Size);
                    System.Runtime.InteropServices.Marshal.StructureToPtr(device, arrival, false);
                    string detected = null;
                    // detected stays null unless WndProc raises the event.
                    form.DeviceDetectedEvent += id => detected = id;
                    // Calls the protected WndProc by reflection with WM_DEVICECHANGE, the arrival
                    // code as wParam and the shared buffer as lParam. Each call reads the buffer's
                    // current contents.
                    Action send = () => typeof(WebForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { Message.Create(form.Handle, WebForm.WmDeviceChange, (IntPtr)WebForm.DbtDeviceArrival, arrival) });
                    // A volume's arrival (device type 2) names no device interface: nothing is detected.
                    System.Runtime.InteropServices.Marshal.WriteInt32(arrival, 4, 2);
                    send();
                    Assert.Null(detected);
                    // The same four bytes at offset 4 are set back to 5, so the second send is a
                    // device-interface arrival.
                    System.Runtime.InteropServices.Marshal.WriteInt32(arrival, 4, 5);
                    send();
                    return () =>
                    {
                        // The toaster is accepted only once its deviceName element shows the
                        // receiver's name. Dismiss is then clicked a single time, guarded by
                        // dismissed.
                        if (!dismissed && (toaster = Application.OpenForms.OfType<TrayNotificationForm>().FirstOrDefault(f => f.Visible)) != null
                            && (page = (WebBrowser)toaster.Controls[0]).Document != null
                            && MainWindow.Eval(page, "document.getElementById(/deviceName/.source).textContent") == "Logitech Unifying Receiver")
                        {
                            page.Document.GetElementById("dismiss").InvokeMember("click");
                            dismissed = true;
                        }
                        // Done once the toaster has left its visible taskbar state after the
                        // Dismiss.
                        return dismissed && toaster.TaskbarState != TrayNotificationForm.TaskbarStates.visible;
                    };
                }, 60000);
                // Only the arrived USB device is offered, and Dismiss keeps it from coming back.
                Assert.Contains("Logitech Unifying Receiver", GeneralSettings.GetInstance().DismissedDrivers.Value);
                // The card without a driver is absent from the list because only the arrived
                // device was offered.
                Assert.DoesNotContain(MissingName, GeneralSettings.GetInstance().DismissedDrivers.Value);
            }
            finally
            {
                // Frees the unmanaged buffer from AllocHGlobal.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(arrival);
                GeneralSettings.GetInstance().DismissedDrivers.Value = "";
                File.Delete(Path.Combine(Application.StartupPath, "ignored_drivers.xml"));
                Directory.Delete(sys, true);
            }
        }

        [Fact]
        public void OverviewShowsTheLastScansSummary()
        {
            // Checks the Overview page before any scan and again after a scan started from the
            // page's own button.
            InChild.Run(typeof(OverviewToastersTests), nameof(OverviewInChild));
        }

        public static void OverviewInChild()
        {
            TestNetwork.EnsureStarted();
            string sys = FakeDevices();
            try
            {
                WebForm form = null;
                WebBrowser browser = null;
                string text = null;
                int step = 0;
                // Assigning to text as a side effect keeps the last frame text read, so the
                // assertions after the loop check the "Scan Completed" page.
                Func<string> frameText = () => text = MainWindow.Eval(browser, "window.frames[0].document.body.textContent");
                InChild.RunInMessageLoop(() =>
                {
                    form = new WebForm();
                    // The form's first control is the main browser; the Overview page is loaded
                    // into its first frame.
                    browser = (WebBrowser)form.Controls[0];
                    return () =>
                    {
                        // Step 0 waits for the window to appear, step 1 for "Not Scanned", step 2
                        // for a filled summary and step 3 for "Scan Completed".
                        if (step == 0 && form.Visible)
                        {
                            form.MainPageNavigateRequest(Main.Pages.Overview);
                            step = 1;
                        }
                        else if (step == 1 && frameText().Contains("Not Scanned"))
                        {
                            // Before any scan the summary is empty, as RegisterFlow reads it.
                            Assert.Equal("", Overview.GetScanSummary().UpToDate);
                            // The page's "Scan now" (Overview.Buttons 0) scans from the Home tab.
                            form.OverviewPageClicked((Overview.Buttons)0);
                            step = 2;
                        }
                        else if (step == 2 && Overview.GetScanSummary().UpToDate != "")
                        {
                            // Navigating again reloads the page, so it renders the new summary.
                            form.MainPageNavigateRequest(Main.Pages.Overview);
                            step = 3;
                        }
                        return step == 3 && frameText().Contains("Scan Completed");
                    };
                }, 60000);
                // The two fake cards give 2 drivers to update, and the one without a driver also
                // counts as 1 missing.
                Assert.Contains("Drivers to update: 2", text);
                Assert.Contains("Missing drivers: 1", text);
                Assert.DoesNotContain("Never", text);
                Assert.Equal("1", Overview.GetScanSummary().Missing);
            }
            finally
            {
                Directory.Delete(sys, true);
            }
        }

        [Fact]
        public void OneCopyHoldsTheLockAndASecondLaunchBringsItToFront()
        {
            // The test assembly is run directly with a class and method name, so the first copy
            // lives in a process of its own that this test can keep alive.
            string exe = typeof(InChild).Assembly.Location;
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + typeof(OverviewToastersTests).FullName + " " + nameof(HoldLockInChild))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            // The first copy prints "held" once it has the lock and then waits for a line on
            // stdin. In that window a second child must fail to take the lock. The written line
            // lets the first copy release the lock and exit with 0.
            using (var first = Process.Start(info))
            {
                Assert.Equal("held", first.StandardOutput.ReadLine());
                InChild.Run(typeof(OverviewToastersTests), nameof(LockTakenInChild));
                first.StandardInput.WriteLine();
                Assert.True(first.WaitForExit(30000));
                Assert.Equal(0, first.ExitCode);
            }
            // Released when the first copy stopped; the message reaches the window of this copy.
            InChild.Run(typeof(OverviewToastersTests), nameof(SecondLaunchInChild));
        }

        public static void HoldLockInChild()
        {
            Assert.True(SingleInstance.Start());
            Console.WriteLine("held");
            // Flushing ensures the parent's ReadLine gets "held" while this process is blocked on
            // stdin.
            Console.Out.Flush();
            Console.ReadLine();
            SingleInstance.Stop();
        }

        public static void LockTakenInChild()
        {
            // Start must return false while the first copy holds the lock.
            Assert.False(SingleInstance.Start());
        }

        public static void SecondLaunchInChild()
        {
            // The first copy has exited, so this copy gets the lock and its window is the one the
            // message reaches.
            Assert.True(SingleInstance.Start());
            try
            {
                TestNetwork.EnsureStarted();
                WebForm form = null;
                bool hidden = false;
                InChild.RunInMessageLoop(() =>
                {
                    form = new WebForm();
                    return () =>
                    {
                        if (!hidden && form.Visible)
                        {
                            // The form is hidden first, so the form becoming visible again can
                            // only come from ShowFirstInstance.
                            form.Visible = false;
                            hidden = true;
                            // What Program does when Start() says another copy runs (plain launch)
                            SingleInstance.ShowFirstInstance(false, false);
                            // Returning false lets a later tick check whether the window came
                            // back.
                            return false;
                        }
                        return hidden && form.Visible;
                    };
                });
            }
            finally
            {
                // Releases the lock even if the loop fails.
                SingleInstance.Stop();
            }
        }

        [Fact]
        public void LaunchIdsReachTheTrackersAndTheQuestionReachesTheServer()
        {
            InChild.Run(typeof(OverviewToastersTests), nameof(LaunchIdsInChild));
        }

        public static void LaunchIdsInChild()
        {
            TestNetwork.EnsureStarted();
            var settings = GeneralSettings.GetInstance();
            try
            {
                // The "-delay=1" switch makes the parser wait, which the elapsed time of at least
                // 1 second confirms.
                var started = DateTime.Now;
                typeof(WebForm).Assembly.GetType("ValleMex.Program")
                    .GetMethod("ProcessCommandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new[] { "-UID={abc}", "-ClickID=77", "-SubSource=s1", "-delay=1" } });
                Assert.True((DateTime.Now - started).TotalSeconds >= 1);
                // The braces around the UID are dropped: "{abc}" shows up as uuid=abc, followed by
                // the click id, language and subsource.
                Assert.Contains("&uuid=abc&clkid=77&bid_lang=en&subSource=s1", Links.RegisterTracker);
                Utils.Logger.Report("OverviewToastersTests", "launch ids", true);

                WebForm form = null;
                InChild.RunInMessageLoop(() =>
                {
                    form = new WebForm();
                    // What about.html's Send button calls
                    form.SendQuestionForm("Ann", "ann@example.org", "Which driver?", "Some card", false);
                    // Waits until the question's POST has been logged and the stored launch ids
                    // have reached a logged request.
                    return () => Hits().Contains("POST\t/support/question.jsp") && Hits().Contains("&uuid=abc&clkid=77&bid_lang=en&subSource=s1");
                });
                // Log lines start with the method and path separated by a tab, so this picks the
                // question's request.
                string hit = Hits().Split('\n').First(l => l.StartsWith("POST\t/support/question.jsp"));
                // Form fields arrive URL-encoded, for example "@" as %40, a space as %20 and "?"
                // as %3F.
                Assert.Contains("name=Ann&email=ann%40example.org&message=Which%20driver%3F&driver=&uuid=abc", hit);
            }
            finally
            {
                // Clearing the stored ids keeps them out of requests made by later tests.
                settings.UUID.Value = "";
                settings.ClickID.Value = "";
                settings.SubSource.Value = "";
            }
        }
    }
}
