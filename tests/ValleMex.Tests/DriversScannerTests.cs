using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ServerStandIn;
using ValleMex.Scanner;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// Drives 002's DriversScanner through the dwc stand-in (libdwc.so) on a device tree and a
    /// database each test makes. The stand-in's scan state and DWC_SYSFS_ROOT are process-wide:
    /// other tests that scan join the "DriversScanner" collection.
    /// </summary>
    [Collection("DriversScanner")]
    public class DriversScannerTests : IDisposable
    {
        /// <summary>
        /// Each id is the device tree's numbers in the database's form: PCI_ID=8086:1234 becomes
        /// PCI\VEN_8086&amp;DEV_1234, and PRODUCT=46d/c52b becomes USB\VID_046D&amp;PID_C52B.
        /// </summary>
        private const string MissingId = @"PCI\VEN_8086&DEV_1234";
        private const string OutOfDateId = @"PCI\VEN_10DE&DEV_5678";
        private const string UpToDateId = @"USB\VID_046D&PID_C52B";
        /// <summary>
        /// Eight hex characters of a fresh GUID give each test instance its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "VMScanTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private readonly string _database;

        public DriversScannerTests()
        {
            // The scanner reads WebUI\<lang> from the current directory: the program runs from its folder
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // This variable is process-wide, which is why the class sits in a shared collection
            // rather than running beside other scanning tests.
            Environment.SetEnvironmentVariable("DWC_SYSFS_ROOT", WriteDeviceTree(_dir));

            _database = Path.Combine(_dir, "drivers.db");
            // The date is that of the newer display package; the ignore test rewrites it later to
            // offer a newer driver.
            WriteDatabase("2024-01-01");
        }

        public void Dispose()
        {
            // Cleared before the folder goes, so nothing later scans a deleted tree.
            Environment.SetEnvironmentVariable("DWC_SYSFS_ROOT", null);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The device tree the scan tests use, under dir/sys (returned): a network card without a
        /// driver, a display adapter with driver 1.0, a USB mouse with 3.0.
        /// </summary>
        internal static string WriteDeviceTree(string dir)
        {
            string sys = Path.Combine(dir, "sys");
            // No DRIVER line, so the scan finds no driver and the card comes out Missing.
            WriteFile(sys, "bus/pci/devices/0000:00:01.0/uevent", "PCI_CLASS=20000\nPCI_ID=8086:1234\n");
            WriteFile(sys, "bus/pci/devices/0000:00:02.0/uevent", "DRIVER=test-vga\nPCI_CLASS=30000\nPCI_ID=10DE:5678\n");
            // Version 1.0 is older than both display packages in the database, 1.5 and 2.0, so the
            // adapter is OutOfDate.
            WriteFile(sys, "module/test_vga/version", "1.0\n");
            WriteFile(sys, "bus/usb/devices/1-1/uevent", "DRIVER=usb\nPRODUCT=46d/c52b/1201\nTYPE=0/0/0\n");
            // The mouse's driver sits on its interface (class 3, HID); usbhid 3.0 equals the
            // database's 3.0, giving UpToDate in HumanInterfaceDevices.
            WriteFile(sys, "bus/usb/devices/1-1/1-1:1.0/uevent", "DRIVER=usbhid\nINTERFACE=3/1/2\n");
            WriteFile(sys, "bus/usb/devices/1-1/product", "Test Mouse\n");
            WriteFile(sys, "module/usbhid/version", "3.0\n");
            return sys;
        }

        /// <summary>
        /// Creates any missing parent folders and overwrites an existing file.
        /// </summary>
        internal static void WriteFile(string root, string path, string text)
        {
            string file = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// One row per package: id, name, version, date, path, file type, then further fields
        /// ending in instructions; the line starting with # is a comment, and the display adapter
        /// has two packages.
        /// </summary>
        private void WriteDatabase(string newDisplayDriverDate)
        {
            File.WriteAllLines(_database, new[]
            {
                "# test database",
                MissingId + "|Test Network Card|5.0|2023-05-05|/drivers/net-5.0.zip|zip|0|0|1|11|",
                OutOfDateId + "|Test Display Adapter|1.5|2023-01-01|/drivers/vga-1.5.zip|zip|0|0|1|21|",
                OutOfDateId + "|Test Display Adapter|2.0|" + newDisplayDriverDate + "|/drivers/vga-2.0.zip|zip|0|0|1|22|1,Reboot,;2,/bin/sh,install.sh",
                UpToDateId + "|Test Mouse|3.0|2022-02-02|/drivers/mouse-3.0.zip|zip|0|0|1|31|"
            });
        }

        private DriversScanner NewScanner()
        {
            return new DriversScanner
            {
                DatabaseFile = _database,
                IgnoreListFile = Path.Combine(_dir, "ignored.xml"),
                DownloadsFolder = Path.Combine(_dir, "downloads")
            };
        }

        /// <summary>
        /// A 30-second limit turns a stuck scan into a failure instead of a hung test run.
        /// </summary>
        private static void Wait(WaitHandle handle)
        {
            Assert.True(handle.WaitOne(TimeSpan.FromSeconds(30)), "timed out");
        }

        private static DriversScanner Scan(DriversScanner scanner)
        {
            // Handlers go on before StartScan so an end event is not missed; completed or aborted
            // both release the wait.
            ManualResetEvent done = new ManualResetEvent(false);
            scanner.ScanCompleted += (s, e) => done.Set();
            scanner.ScanAborted += (s, e) => done.Set();
            scanner.StartScan();
            Wait(done);
            return scanner;
        }

        private static Driver Find(DriversScanner scanner, string id)
        {
            // Flattens every category's list; null when the scan did not list the id, as after
            // ignoring it.
            return scanner.DetectedDrivers.Values.SelectMany(list => list).FirstOrDefault(d => d.WindowsHardwareIdentifier == id);
        }

        [Fact]
        public void ScanGroupsEachDeviceUnderItsCategoryWithItsState()
        {
            DriversScanner scanner = NewScanner();
            List<string> events = new List<string>();
            List<int> progress = new List<int>();
            scanner.ScanStarted += (s, e) => events.Add("started");
            scanner.ScanProgressCallback += (s, e) => progress.Add(e.ProgressPercentage);
            scanner.ScanAborted += (s, e) => events.Add("aborted");
            scanner.ScanCompleted += (s, e) => events.Add("completed");

            Scan(scanner);

            Assert.Equal(new[] { "started", "completed" }, events);
            // The tree holds three devices and the assertion expects one report per device: 33, 66
            // and 100.
            Assert.Equal(new[] { 33, 66, 100 }, progress);
            Assert.Equal(ScannerStatus.ScanCompleted, scanner.ScannerStatus);
            // Every category appears as a key, even those with no devices; Distinct collapses enum
            // names that share a value.
            Assert.Equal(Enum.GetValues(typeof(DriverCategory)).Cast<DriverCategory>().Distinct(), scanner.DetectedDrivers.Keys);

            Driver missing = scanner.DetectedDrivers[DriverCategory.NetworkAdapters].Single();
            Assert.Equal(MissingId, missing.WindowsHardwareIdentifier);
            Assert.Equal(DriverScanState.Missing, missing.ScanState);
            Assert.Equal("Test Network Card", missing.Name);

            // The newest of the two packages offered is chosen, with its instructions
            Driver outOfDate = scanner.DetectedDrivers[DriverCategory.DisplayAdapters].Single();
            Assert.Equal(DriverScanState.OutOfDate, outOfDate.ScanState);
            Assert.Equal("2.0", outOfDate.NewDriverVersion);
            Assert.Equal(new DateTime(2024, 1, 1), outOfDate.NewDriverDate);
            Assert.Equal(DriverFileType.Zip, outOfDate.FileType);
            // The package path from the database is appended to the static server address.
            Assert.Equal(DriversScanner.ServerAddress + "/drivers/vga-2.0.zip", outOfDate.NewDriverFileUrl);
            Assert.Equal(new[] { "{Special}{Reboot}{}", "{Command}{/bin/sh}{install.sh}" }, outOfDate.Instructions.Select(i => i.ToString()));
            Assert.True(outOfDate.Reboot);
            Assert.EndsWith(@"defaultDeviceImages\display-adapters.png", outOfDate.ImagePath);
            Assert.False(String.IsNullOrEmpty(outOfDate.DriverDetails));

            Driver upToDate = scanner.DetectedDrivers[DriverCategory.HumanInterfaceDevices].Single();
            Assert.Equal(UpToDateId, upToDate.WindowsHardwareIdentifier);
            Assert.Equal(DriverScanState.UpToDate, upToDate.ScanState);
            Assert.True(upToDate.IsDetectedUSBDevice);
            // Two problems: the missing network card and the out-of-date display adapter; the
            // up-to-date mouse is not counted.
            Assert.Equal(2, scanner.ProblemCount);
        }

        [Fact]
        public void PauseHoldsTheScanAndStopEndsItInScanAborted()
        {
            DriversScanner scanner = NewScanner();
            ManualResetEvent paused = new ManualResetEvent(false);
            ManualResetEvent aborted = new ManualResetEvent(false);
            int progressCount = 0;
            bool completed = false;
            // The first progress report pauses the scan and signals the test; any later report
            // stops it.
            scanner.ScanProgressCallback += (s, e) =>
            {
                if (++progressCount == 1)
                {
                    scanner.PauseScan();
                    paused.Set();
                }
                else
                {
                    scanner.StopScan();
                }
            };
            scanner.ScanCompleted += (s, e) => completed = true;
            scanner.ScanAborted += (s, e) => aborted.Set();

            scanner.StartScan();
            Wait(paused);
            // If the pause did not hold, the scan would move on in this time and the count would
            // pass 1.
            Thread.Sleep(300);
            Assert.Equal(ScannerStatus.PausedScan, scanner.ScannerStatus);
            Assert.Equal(1, progressCount);

            scanner.ResumeScan();
            // After resuming, the second device's report stops the scan, so it ends aborted and
            // ScanCompleted never fires.
            Wait(aborted);
            Assert.Equal(2, progressCount);
            Assert.False(completed);
            Assert.Equal(ScannerStatus.ScanAborted, scanner.ScannerStatus);
        }

        [Fact]
        public void IgnoredDriverStaysOutOfLaterScansUntilANewerDriverIsOffered()
        {
            DriversScanner scanner = Scan(NewScanner());
            // The ignore is written to ignored.xml, which the next scanner reads.
            scanner.IgnoreDriver(Find(scanner, OutOfDateId));

            // A new scanner, as in the next run of the program
            DriversScanner next = Scan(NewScanner());
            Assert.Null(Find(next, OutOfDateId));
            Assert.NotNull(Find(next, MissingId));
            Assert.NotNull(Find(next, UpToDateId));

            // The newer display package is now dated 2024-06-01, later than the ignored 2024-01-01
            // one, so the adapter shows up again as OutOfDate.
            WriteDatabase("2024-06-01");
            Assert.Equal(DriverScanState.OutOfDate, Find(Scan(NewScanner()), OutOfDateId).ScanState);
        }

        [Fact]
        public void FixDownloadsAndUnpacksTheOutOfDateDriverAndFeedbackReachesTheServer()
        {
            string content = Path.Combine(_dir, "content");
            WriteFile(content, "display.inf", "[Version]\n");
            // The install.sh command of the 2.0 package's instructions runs this script, whose
            // installed.txt is then looked for in the unpack folder.
            WriteFile(content, "install.sh", "echo done > installed.txt\n");
            StandInServer server = new StandInServer(Path.Combine(_dir, "server"));
            ZipFile.CreateFromDirectory(content, Path.Combine(_dir, "server", "drivers", "vga-2.0.zip"));
            server.Start(0);
            // ServerAddress is static, so its value is kept and restored in finally for the tests
            // that follow.
            string serverAddress = DriversScanner.ServerAddress;
            try
            {
                DriversScanner.ServerAddress = server.BaseUrl;
                DriversScanner scanner = Scan(NewScanner());
                Driver driver = Find(scanner, OutOfDateId);
                // Only drivers marked Fix are handled by StartFix.
                driver.Fix = true;

                List<Tuple<DriverFixState, int>> progress = new List<Tuple<DriverFixState, int>>();
                ManualResetEvent completed = new ManualResetEvent(false);
                Driver rebooted = null;
                scanner.FixProgressCallback += (s, e) => progress.Add(Tuple.Create(((Driver) e.UserState).FixState, e.ProgressPercentage));
                scanner.RebootRequested += (s, e) => rebooted = e.EventDriver;
                scanner.FixCompleted += (s, e) => completed.Set();
                scanner.StartFix();
                Wait(completed);

                Assert.Contains(Tuple.Create(DriverFixState.Downloading, 100), progress);
                // ReadyToInstall at 100 is the last progress report, after downloading has reached
                // 100.
                Assert.Equal(Tuple.Create(DriverFixState.ReadyToInstall, 100), progress.Last());
                string folder = Path.Combine(scanner.DownloadsFolder, "vga-2.0");
                Assert.True(File.Exists(Path.Combine(folder, "display.inf")));
                Assert.Equal("done", File.ReadAllText(Path.Combine(folder, "installed.txt")).Trim());
                Assert.Equal(DriverFixState.FixCompletedSuccessfully, driver.FixState);
                Assert.True(driver.Updated);
                Assert.Equal(DriverScanState.UpToDate, driver.ScanState);
                // The Reboot instruction in the package raises RebootRequested with this driver.
                Assert.Same(driver, rebooted);
                Assert.Equal(ScannerStatus.FixingCompletedSuccessfully, scanner.ScannerStatus);

                scanner.DriverFeedback(driver, DriverFeedbackType.UpdateWorked, "fine");
                string hit = null;
                // The feedback post may reach the server log after DriverFeedback returns, so the
                // log is polled up to 100 times at 100 ms, about ten seconds.
                for (int i = 0; i < 100 && hit == null; i++, Thread.Sleep(100))
                    hit = File.Exists(server.LogPath) ? File.ReadAllLines(server.LogPath).FirstOrDefault(l => l.StartsWith("POST\t/drivers/")) : null;
                Assert.NotNull(hit);
                // The & in the hardware id appears XML-escaped in the posted body.
                Assert.Contains("<WinId>PCI\\VEN_10DE&amp;DEV_5678</WinId>", hit);
                Assert.Contains("<Value>UpdateWorked</Value>", hit);
                Assert.Contains("<UserComments>fine</UserComments>", hit);
            }
            finally
            {
                DriversScanner.ServerAddress = serverAddress;
                server.Stop();
            }
        }

        [Fact]
        public void DriverMatchRanksRepackThenPromotedThenNewestThenHighestVersion()
        {
            // Inputs are in no useful order: the repack is the oldest, the promoted one the next
            // oldest, and the older one has the highest version.
            ArrayList matches = new ArrayList
            {
                new DriverMatch("2024-01-01", "9.5", false, false, "newer, 9.5"),
                new DriverMatch("2024-01-01", "10.0", false, false, "newer, 10.0"),
                new DriverMatch("2020-01-01", "1.0", true, false, "promoted"),
                new DriverMatch("2019-01-01", "1.0", false, true, "repack"),
                new DriverMatch("2023-01-01", "99.0", false, false, "older")
            };
            matches.Sort();
            // A repack ranks before a promoted package, both before the rest by date; for equal
            // dates 10.0 beats 9.5 (compared as numbers, not text), and 99.0 is last because its
            // date is older.
            Assert.Equal(new[] { "repack", "promoted", "newer, 10.0", "newer, 9.5", "older" }, matches.Cast<DriverMatch>().Select(m => m.Aid));
        }
    }
}
