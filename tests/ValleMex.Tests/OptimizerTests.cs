/*
 * Exercises OptimizerScanner and its helper utilities directly. Each test writes tagged values,
 * keys or files, scans the chosen sections through Scan, and checks the reported BrokenItems, the
 * fixes and the ignore list. Scan blocks until ScanCompleted fires. The constructor clears the
 * shared ignore list and creates a temp folder for the test. Dispose removes tagged Run values and
 * that folder; tests that create other keys remove them in their own finally blocks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Optimizer;
using Optimizer.Utils;
using ValleMex.Optimizer;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// Drives 003's OptimizerScanner the way the program's optimizer page does, against entries
    /// made in Mono's registry (HKCU, file-backed under ~/.mono/registry, and HKCR).
    /// Scanner state (BaseScanner, IgnoredItems) is static: other tests that scan join this collection.
    /// </summary>
    [Collection("OptimizerScanner")]
    public class OptimizerTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own tag for naming
        /// and cleanup.
        /// </summary>
        private readonly string _tag = "VMOptTest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _dir;

        public OptimizerTests()
        {
            // Fixed items go onto the process-wide ignore list; start each test from an empty one.
            IgnoredItems.GetInstance().List.Clear();
            _dir = Path.Combine(Path.GetTempPath(), _tag);
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Runs even after a failed test, so leftover values do not show up in other tests'
            // scans.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (run != null)
                    foreach (string name in run.GetValueNames().Where(n => n.StartsWith(_tag)))
                        run.DeleteValue(name, false);
            }
            // Errors are swallowed so a cleanup failure cannot hide the test's own result.
            try { Directory.Delete(_dir, true); } catch { }
        }

        private void AddRunEntry(string name, string command)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue(name, command);
        }

        private static object RunValue(string name)
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                return run == null ? null : run.GetValue(name);
        }

        private static BrokenItems Scan(OptimizerScanner scanner, ScanSections sections = ScanSections.StartUpItems)
        {
            // The handler is attached before StartScan so a quick completion is not missed. It is
            // removed afterwards because done is disposed at the end of the using block, and a
            // second Scan on the same scanner would otherwise call Set on it.
            using (var done = new ManualResetEventSlim(false))
            {
                EventHandler<EventArgs> onDone = (s, e) => done.Set();
                scanner.ScanCompleted += onDone;
                scanner.StartScan(sections);
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "scan did not complete");
                scanner.ScanCompleted -= onDone;
            }
            Assert.NotNull(scanner.Problems);
            return scanner.Problems;
        }

        [Fact]
        public void ScanFindsBrokenStartupEntry_FixRemovesItAndKeepsValidOne()
        {
            string valid = Path.Combine(_dir, "present.exe");
            // The valid entry needs an existing file; an empty one is enough.
            File.WriteAllText(valid, "");
            string missing = Path.Combine(_dir, "gone.exe");
            string broken = _tag + "_broken", ok = _tag + "_ok";
            // Plain paths: the program counts only drive-letter paths as absolute, so under Mono a
            // rooted path with arguments goes to its folder search.
            AddRunEntry(ok, valid);
            AddRunEntry(broken, missing);

            var scanner = new OptimizerScanner();
            BrokenItems problems = Scan(scanner);

            // SingleOrDefault also fails the test if the broken value is reported more than once.
            BrokenItem found = problems.SingleOrDefault(p => p.ValueName == broken);
            Assert.NotNull(found);
            Assert.Equal(ScanSections.StartUpItems, found.Section);
            Assert.Equal(BrokenItemType.RegistryValue, found.Type);
            Assert.Contains(missing, found.Description);
            Assert.StartsWith("Failed to find the file", found.Description);
            Assert.DoesNotContain(problems, p => p.ValueName == ok);
            // At least one object was processed, so the section really ran.
            Assert.True(scanner.Statistics[ScanSections.StartUpItems].ProcessedObjectsCount >= 1);

            // The page's check boxes select items; only selected (FixEnabled) ones are fixed.
            foreach (BrokenItem item in problems)
                item.FixEnabled = item.ValueName == broken;
            scanner.Fix(problems);

            // found is the same object held in problems, so its IsFixed reflects the fix.
            Assert.True(found.IsFixed);
            Assert.Null(RunValue(broken));
            Assert.NotNull(RunValue(ok));
        }

        [Fact]
        public void IgnoredEntryIsNotReportedAgain()
        {
            string broken = _tag + "_ignored";
            AddRunEntry(broken, Path.Combine(_dir, "gone.exe"));
            var scanner = new OptimizerScanner();

            BrokenItem found = Scan(scanner).Single(p => p.ValueName == broken);
            IgnoredItems.GetInstance().Add(found);

            // The same scanner scans again; only the ignore list has changed in between.
            Assert.DoesNotContain(Scan(scanner), p => p.ValueName == broken);
            // Ignoring an entry leaves it in the registry.
            Assert.NotNull(RunValue(broken));
        }

        [Fact]
        public void ScanOfChosenSectionFindsEmptyKeys_IgnoringOneKeyKeepsItsSiblings()
        {
            // Lower-cased so the comparisons hold even though Mono's registry keeps sub-key names
            // in lower case.
            string a = (_tag + "_a").ToLowerInvariant(), b = (_tag + "_b").ToLowerInvariant();
            // Empty keys under Software are what the ApplicationSettings scan reports.
            Registry.CurrentUser.CreateSubKey(@"Software\" + a).Close();
            Registry.CurrentUser.CreateSubKey(@"Software\" + b).Close();
            try
            {
                var scanner = new OptimizerScanner();
                IgnoredItems.GetInstance().Add(Scan(scanner, ScanSections.ApplicationSettings).Single(p => p.SubKey.ToLowerInvariant() == a));

                BrokenItems again = Scan(scanner, ScanSections.ApplicationSettings);
                Assert.DoesNotContain(again, p => p.SubKey.ToLowerInvariant() == a);
                Assert.Contains(again, p => p.SubKey.ToLowerInvariant() == b);
                // A value under another sub key of the same root, with the same name, is not ignored either.
                RegistryKeyEx hkcu = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, "");
                IgnoredItems.GetInstance().Add(new BrokenItem(ScanSections.StartUpItems, BrokenItemType.RegistryValue, "", hkcu, a, "v"));
                // Root and value name are the same, but the sub key differs, so the ignore match
                // must include the sub key.
                Assert.False(IgnoredItems.GetInstance().Contains(new BrokenItem(ScanSections.StartUpItems, BrokenItemType.RegistryValue, "", hkcu, b, "v")));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKey(@"Software\" + a, false);
                Registry.CurrentUser.DeleteSubKey(@"Software\" + b, false);
            }
        }

        [Fact]
        public void ClassLookupsGoPastAnEarlierRootWithAnEmptyKey()
        {
            // Empty AppID and Applications keys in HKCR come before the user's Classes root.
            Registry.ClassesRoot.CreateSubKey("AppID").Close();
            Registry.ClassesRoot.CreateSubKey("Applications").Close();
            // The CLSID points at an AppID that exists, and the OpenWithList names an application
            // that exists, both under the user's Classes. So no item for them may be reported.
            string appId = "{" + Guid.NewGuid() + "}", clsid = "{" + Guid.NewGuid() + "}", app = _tag + ".exe";
            string classes = @"Software\Classes\", ext = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\." + _tag;
            Registry.CurrentUser.CreateSubKey(classes + @"AppID\" + appId).Close();
            Registry.CurrentUser.CreateSubKey(classes + @"Applications\" + app).Close();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(classes + @"CLSID\" + clsid))
                k.SetValue("AppID", appId);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ext + @"\OpenWithList"))
                k.SetValue("a", app);
            try
            {
                BrokenItems problems = Scan(new OptimizerScanner(), ScanSections.ActiveXComObjects | ScanSections.Explorer);
                // Root is lower-cased for the same reason as the Mono key names above.
                Assert.DoesNotContain(problems, p => p.Root.ToLowerInvariant().Contains(clsid) || p.Root.ToLowerInvariant().Contains(_tag.ToLowerInvariant()));
            }
            finally
            {
                // DeleteSubKeyTree with false does not throw for a key that is already gone.
                foreach (string key in new[] { classes + @"AppID\" + appId, classes + @"Applications\" + app, classes + @"CLSID\" + clsid, ext })
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void TaskSchedulerSectionSelectsNoOtherSection()
        {
            string old = Path.Combine(Path.GetTempPath(), _tag + ".tmp");
            File.WriteAllText(old, "");
            // A two-day-old .tmp file in the temp folder; it must not appear when TaskScheduler is
            // the only section scanned.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
            try
            {
                Assert.DoesNotContain(Scan(new OptimizerScanner(), ScanSections.TaskScheduler), p => p.ValueName == _tag + ".tmp");
            }
            finally
            {
                File.Delete(old);
            }
        }

        [Fact]
        public void DefaultOpenCommandIsSetForEveryListedExtension()
        {
            // Sets the default value of each open command to something else, so the scan's rewrite
            // can be seen.
            foreach (string ext in new[] { "exefile", "comfile" })
                using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(ext + @"\shell\open\command"))
                    k.SetValue("", "other");
            // The scan itself rewrites these values; no Fix call is made.
            Scan(new OptimizerScanner(), ScanSections.FilePathReference);
            foreach (string ext in new[] { "exefile", "comfile" })
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(ext + @"\shell\open\command"))
                    Assert.Equal("\"%1\" %*", k.GetValue(""));
        }

        [Fact]
        public void TimingIsReadableWhileScanning_FixBeforeAnyScanEndsCleanly()
        {
            var scanner = new OptimizerScanner();
            bool read = false;
            // The read runs on a separate task with a 5-second limit, so read stays false if
            // ScanStartedAt blocks while the scan is running.
            scanner.ScanStarted += (s, e) => read = Task.Run(() => scanner.ScanStartedAt).Wait(5000);
            Scan(scanner);
            Assert.True(read, "ScanStartedAt blocked during the scan");

            // Preset so that the test also fails if FixCompleted never reports.
            Exception error = new Exception("FixCompleted not raised");
            using (var done = new ManualResetEventSlim(false))
            {
                var fresh = new OptimizerScanner();
                // FixCompleted passes RunWorkerCompletedEventArgs, whose Error holds any exception
                // thrown during the fix.
                fresh.FixCompleted += (s, e) => { error = ((RunWorkerCompletedEventArgs)e).Error; done.Set(); };
                // The fix is started on a scanner that has never scanned.
                fresh.StartFix();
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
            Assert.Null(error);
        }

        [Fact]
        public void FileUtilsReadsProgramsAndFoldersOfRegistryValues()
        {
            string exe = Path.Combine(_dir, "present.exe");
            File.WriteAllText(exe, "");
            // An unquoted program before a quoted argument is the path judged.
            Assert.Equal(exe, FileUtils.ExtractPaths(exe + " \"" + Path.Combine(_dir, "doc.txt") + "\"")[0]);
            // A relative value keeps its file name for the folder search.
            Assert.Equal("app.exe", FileUtils.ExtractPath(@"sub\app.exe"));
            // Points %tag% at the existing temp folder so the expansion leads to a real directory.
            Environment.SetEnvironmentVariable(_tag, _dir);
            Assert.True(FileUtils.DirectoryExists("%" + _tag + "%"));
        }

        [Fact]
        public void Reg64UtilsParsesFullNamesAndGivesNullForMissingKeys()
        {
            string sub = @"Software\" + _tag;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sub + @"\Child"))
                k.SetValue("v", "x");
            try
            {
                // A full root name plus a sub key name; Name joins them as in
                // "HKEY_CURRENT_USER\Software\VMOptTest_…".
                RegistryKeyEx byLong = Reg64Utils.OpenRegKey(@"HKEY_CURRENT_USER\Software", _tag, false);
                Assert.Equal(@"HKEY_CURRENT_USER\" + sub, byLong.Name);
                // Mono's registry keeps sub-key names in lower case.
                Assert.Equal("child", byLong.GetSubKeyNames().Single().ToLowerInvariant());
                // The abbreviation HKCU is accepted too.
                Assert.Equal("x", Reg64Utils.OpenRegKey(@"HKCU\" + sub + @"\Child", false).GetValue("v"));
                Assert.Equal(@"HKEY_CURRENT_USER\" + sub + @"\Child", byLong.OpenSubKey("Child").Name);
                // An empty sub key opens the hive's root.
                Assert.Equal("HKEY_CURRENT_USER", Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, "").Name);

                // A missing sub key and an unknown hive name both give null instead of throwing.
                Assert.Null(Reg64Utils.OpenRegKey(Registry.CurrentUser, sub + @"\Nope", false));
                Assert.Null(Reg64Utils.OpenRegKey(@"HKEY_NOWHERE\Software", false));

                // The key has a sub key, so it is not empty; Child, once its only value is removed
                // and with no sub keys, counts as empty, and null counts as not empty.
                Assert.False(Reg64Utils.IsEmptyRegistryKey(byLong));
                byLong.OpenSubKey("Child", true).DeleteValue("v");
                Assert.True(Reg64Utils.IsEmptyRegistryKey(byLong.OpenSubKey("Child")));
                Assert.False(Reg64Utils.IsEmptyRegistryKey(null));
            }
            finally
            {
                // Removes the whole test key even when an assertion fails.
                Registry.CurrentUser.DeleteSubKeyTree(sub, false);
            }
        }
    }
}
