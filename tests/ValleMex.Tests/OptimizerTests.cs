using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Optimizer;
using Optimizer.Utils;
using ValleMex.Optimizer;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// Drives 003's OptimizerScanner the way the program's optimizer page does, against start-up
    /// entries made in Mono's HKCU Run key (file-backed under ~/.mono/registry).
    /// Scanner state (BaseScanner, IgnoredItems) is static: other tests that scan join this collection.
    /// </summary>
    [Collection("OptimizerScanner")]
    public class OptimizerTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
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
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (run != null)
                    foreach (string name in run.GetValueNames().Where(n => n.StartsWith(_tag)))
                        run.DeleteValue(name, false);
            }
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

        private static BrokenItems Scan(OptimizerScanner scanner)
        {
            using (var done = new ManualResetEventSlim(false))
            {
                EventHandler<EventArgs> onDone = (s, e) => done.Set();
                scanner.ScanCompleted += onDone;
                scanner.StartScan(ScanSections.StartUpItems);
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
            File.WriteAllText(valid, "");
            string missing = Path.Combine(_dir, "gone.exe");
            string broken = _tag + "_broken", ok = _tag + "_ok";
            // Plain paths: the program counts only drive-letter paths as absolute, so under Mono a
            // rooted path with arguments goes to its folder search.
            AddRunEntry(ok, valid);
            AddRunEntry(broken, missing);

            var scanner = new OptimizerScanner();
            BrokenItems problems = Scan(scanner);

            BrokenItem found = problems.SingleOrDefault(p => p.ValueName == broken);
            Assert.NotNull(found);
            Assert.Equal(ScanSections.StartUpItems, found.Section);
            Assert.Equal(BrokenItemType.RegistryValue, found.Type);
            Assert.Contains(missing, found.Description);
            Assert.StartsWith("Failed to find the file", found.Description);
            Assert.DoesNotContain(problems, p => p.ValueName == ok);
            Assert.True(scanner.Statistics[ScanSections.StartUpItems].ProcessedObjectsCount >= 1);

            // The page's check boxes select items; only selected (FixEnabled) ones are fixed.
            foreach (BrokenItem item in problems)
                item.FixEnabled = item.ValueName == broken;
            scanner.Fix(problems);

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

            Assert.DoesNotContain(Scan(scanner), p => p.ValueName == broken);
            Assert.NotNull(RunValue(broken));
        }

        [Fact]
        public void Reg64UtilsParsesFullNamesAndGivesNullForMissingKeys()
        {
            string sub = @"Software\" + _tag;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sub + @"\Child"))
                k.SetValue("v", "x");
            try
            {
                RegistryKeyEx byLong = Reg64Utils.OpenRegKey(@"HKEY_CURRENT_USER\Software", _tag, false);
                Assert.Equal(@"HKEY_CURRENT_USER\" + sub, byLong.Name);
                // Mono's registry keeps sub-key names in lower case.
                Assert.Equal("child", byLong.GetSubKeyNames().Single().ToLowerInvariant());
                Assert.Equal("x", Reg64Utils.OpenRegKey(@"HKCU\" + sub + @"\Child", false).GetValue("v"));
                Assert.Equal(@"HKEY_CURRENT_USER\" + sub + @"\Child", byLong.OpenSubKey("Child").Name);
                Assert.Equal("HKEY_CURRENT_USER", Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, "").Name);

                Assert.Null(Reg64Utils.OpenRegKey(Registry.CurrentUser, sub + @"\Nope", false));
                Assert.Null(Reg64Utils.OpenRegKey(@"HKEY_NOWHERE\Software", false));

                Assert.False(Reg64Utils.IsEmptyRegistryKey(byLong));
                byLong.OpenSubKey("Child", true).DeleteValue("v");
                Assert.True(Reg64Utils.IsEmptyRegistryKey(byLong.OpenSubKey("Child")));
                Assert.False(Reg64Utils.IsEmptyRegistryKey(null));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(sub, false);
            }
        }
    }
}
