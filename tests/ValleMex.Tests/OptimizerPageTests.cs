/*
 * Runs two end-to-end scenarios on the Optimizer tab. Each writes uniquely tagged startup values
 * into the current user's Run key, most of them pointing at paths that do not exist. The page is
 * then driven by evaluating script in its frame, and the registry is read back afterwards.
 * RunOnOptimizerTab puts two steps in front of the scenario's own: clicking the tab and waiting
 * for a first entry to be listed. It hands all of them to MainWindow.Run, while a WinForms timer
 * answers each message box from the static Answers queue and records its text in Boxes. Each
 * test's finally block deletes every Run value that carries its tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Optimizer;
using ValleMex.GUI.Forms;
using ValleMex.MVP;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// The Optimizer tab as the program joins it: the real WebForm and Presenter, optimizer.html in
    /// main.html's iframe (renderer stand-in) and 003's OptimizerScanner, against broken start-up
    /// entries made in Mono's HKCU Run key. Clicks go to the page's own controls; the message boxes
    /// WebForm shows are answered from a timer.
    /// </summary>
    [Collection("OptimizerScanner")]
    public class OptimizerPageTests
    {
        /// <summary>
        /// The per-user startup key; every entry the tests add, check or delete lives under it.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void OptimizerTab_ListsBrokenEntries_DeletesOnlyCheckedOnes_WarnsAndRefreshes()
        {
            InChild.Run(typeof(OptimizerPageTests), nameof(ListDeleteRefreshInChild));
        }

        [Fact]
        public void OneClickSpeedUp_RemovesEveryUnsafeEntryCheckedOrNot_KeepsSafeOnes()
        {
            InChild.Run(typeof(OptimizerPageTests), nameof(SpeedUpInChild));
        }

        public static void ListDeleteRefreshInChild()
        {
            // The random tag makes the value names unique, so cleanup removes only this run's
            // values.
            string tag = NewTag();
            string a = tag + "_a", b = tag + "_b", c = tag + "_c", ok = tag + "_ok";
            // GetTempFileName creates the file, so this entry points at a real path and must not
            // be reported.
            string valid = Path.GetTempFileName();
            AddRunEntry(a, "/nonexistent/" + tag + "/a.exe");
            AddRunEntry(b, "/nonexistent/" + tag + "/b.exe");
            AddRunEntry(c, "/nonexistent/" + tag + "/c.exe");
            AddRunEntry(ok, valid);
            try
            {
                // Waits for a to be listed before the first step runs, so the list is complete
                // when the step reads it.
                RunOnOptimizerTab(a, new Func<bool>[]
                {
                    () =>
                    {
                        // Every broken entry is listed and checked; the valid one is not listed.
                        string rows = Page("getElementById('optimized-pc-items').innerHTML");
                        Assert.Contains(b, rows);
                        Assert.Contains(c, rows);
                        Assert.DoesNotContain(ok, rows);
                        // Eval results come back as strings, so booleans are compared as
                        // "True"/"False" and counts as text.
                        Assert.Equal("True", Page("getElementById('" + BoxOf(b) + "').checked"));
                        Assert.Equal("True", Page("getElementById('chkStartupItemsList').checked"));
                        // Three entries point at missing files (a, b and c), so the page reports
                        // 3.
                        Assert.Equal("3", Page("getElementById('TotalOptimizerErrors').textContent"));
                        Assert.False(Hidden("Optimizer_Error_Div"));
                        Assert.True(Hidden("Optimizer_ZeroError_Div"));
                        // Unchecking one row: the select-all box and the selected count follow.
                        Click(BoxOf(b));
                        Assert.Equal("False", Page("getElementById('" + BoxOf(b) + "').checked"));
                        Assert.Equal("False", Page("getElementById('chkStartupItemsList').checked"));
                        // Three rows minus the unchecked b leaves 2 selected.
                        Assert.Equal("2 items selected", Page("getElementById('LabelScanProgressOptimizer').textContent"));
                        // Queued before the click because the confirmation box is modal; without a
                        // queued answer the timer replies No and nothing would be deleted.
                        Answers.Enqueue(DialogResult.Yes);
                        Click("optimizerDelete");
                        // The plural wording comes from two entries being selected; the later
                        // single deletion expects "entry" instead.
                        Assert.Equal("Are your sure you want to delete the selected startup entries?", Boxes.Last());
                        Assert.Null(RunValue(a));
                        Assert.Null(RunValue(c));
                        // b was unchecked and ok was never listed, so both must survive the
                        // delete.
                        Assert.NotNull(RunValue(b));
                        Assert.NotNull(RunValue(ok));
                        rows = Page("getElementById('optimized-pc-items').innerHTML");
                        Assert.Contains(b, rows);
                        Assert.DoesNotContain(a, rows);
                        // Only b is left, so the count drops from 3 to 1.
                        Assert.Equal("1", Page("getElementById('TotalOptimizerErrors').textContent"));
                        // The next step polls until the refresh loader is hidden, which marks the
                        // rescan as finished.
                        Click("optimizerRefresh");
                        return true;
                    },
                    () => Hidden("ReFreshloader"),
                    () =>
                    {
                        // The rescan lists the entry left (the deleted ones are on the ignore list),
                        // checked again; unchecking all leaves nothing for Delete, which warns.
                        Assert.Equal("True", Page("getElementById('" + BoxOf(b) + "').checked"));
                        // Clicking the checked select-all box clears every row.
                        Click("chkStartupItemsList");
                        Assert.Equal("False", Page("getElementById('" + BoxOf(b) + "').checked"));
                        // The warning box has only an OK button, so OK is queued instead of Yes.
                        Answers.Enqueue(DialogResult.OK);
                        Click("optimizerDelete");
                        Assert.Equal("Please select atleast one entry for this action.", Boxes.Last());
                        Assert.NotNull(RunValue(b));
                        // Checks every row again so the following delete has b selected.
                        Click("chkStartupItemsList");
                        Answers.Enqueue(DialogResult.Yes);
                        Click("optimizerDelete");
                        Assert.Equal("Are your sure you want to delete the selected startup entry?", Boxes.Last());
                        Assert.Null(RunValue(b));
                        AssertZeroErrorState();
                        Click("optimizerRefresh");
                        return true;
                    },
                    () => Hidden("ReFreshloader"),
                    () =>
                    {
                        // After the refresh, ok is still not listed and the deleted entries stay
                        // gone, so the empty state holds.
                        AssertZeroErrorState();
                        Assert.NotNull(RunValue(ok));
                        return true;
                    }
                });
                // Two delete confirmations plus one warning make 3; any other box would break this
                // count.
                Assert.Equal(3, Boxes.Count);
            }
            finally
            {
                // Runs even when an assertion fails, so no tagged values remain in the registry.
                DeleteRunEntries(tag);
                File.Delete(valid);
            }
        }

        public static void SpeedUpInChild()
        {
            string tag = NewTag();
            string x = tag + "_x", y = tag + "_y", safe = tag + "_safe";
            AddRunEntry(x, "/nonexistent/" + tag + "/x.exe");
            AddRunEntry(y, "/nonexistent/" + tag + "/y.exe");
            // safe also points at a missing file, so it gets listed; the step below changes how
            // the scanner treats it.
            AddRunEntry(safe, "/nonexistent/" + tag + "/safe.exe");
            try
            {
                RunOnOptimizerTab(safe, new Func<bool>[]
                {
                    () =>
                    {
                        // No section scanner marks an entry safe: the scanned item is swapped for
                        // its safe twin in the presenter's scanner.
                        var presenter = (Presenter)typeof(WebForm).GetField("_presenter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MainWindow.Form);
                        var scanner = (ValleMex.Optimizer.OptimizerScanner)typeof(Presenter).GetField("_optimizerScanner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(presenter);
                        int i = scanner.problems.FindIndex(p => p.ValueName == safe);
                        BrokenItem item = scanner.problems[i];
                        // The rebuilt item copies the original's section, type, description and
                        // key; the assertions below show SpeedUp then leaves this entry in place.
                        scanner.problems[i] = new BrokenItem(item.Section, item.Type, item.Description, item.RegKey, "", safe, true, true);

                        // x is unchecked first to show that SpeedUp ignores check boxes.
                        Click(BoxOf(x));
                        Assert.Equal("False", Page("getElementById('" + BoxOf(x) + "').checked"));
                        Answers.Enqueue(DialogResult.Yes);
                        Click("optimizerSpeedUp");
                        Assert.Equal("Are your sure you want to clean all the unsafe entries?", Boxes.Last());
                        // x and y are removed whether checked or not, while safe is kept.
                        Assert.Null(RunValue(x));
                        Assert.Null(RunValue(y));
                        Assert.NotNull(RunValue(safe));
                        string rows = Page("getElementById('optimized-pc-items').innerHTML");
                        Assert.Contains(safe, rows);
                        Assert.DoesNotContain(x, rows);
                        // safe stays listed but is shown unchecked after the speed-up.
                        Assert.Equal("False", Page("getElementById('" + BoxOf(safe) + "').checked"));
                        Assert.True(Hidden("ReFreshloader"));
                        return true;
                    }
                });
            }
            finally
            {
                DeleteRunEntries(tag);
            }
        }

        /// <summary>
        /// Filled by the steps and drained by the timer; when it is empty, every box gets No.
        /// </summary>
        private static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        /// <summary>
        /// Never cleared, so its count covers every box seen since the class was loaded in this
        /// process.
        /// </summary>
        private static readonly List<string> Boxes = new List<string>();

        /// <summary>
        /// Opens the window, clicks the Optimizer tab, waits until the page lists firstEntry, then
        /// runs the steps in order, each polled until it returns true.
        /// </summary>
        private static void RunOnOptimizerTab(string firstEntry, Func<bool>[] steps)
        {
            // The scenario's steps run only after the tab is opened and the list contains
            // firstEntry.
            var all = new List<Func<bool>>
            {
                () => MainWindow.Click("nav_optimizer"),
                () => (Page("getElementById('optimized-pc-items').innerHTML") ?? "").Contains(firstEntry)
            };
            all.AddRange(steps);
            // Answers WebForm's modal message boxes (Mono's MessageBoxForm), keeping their text.
            var answerer = new Timer { Interval = 100 };
            answerer.Tick += (s, e) =>
            {
                // The open forms are copied with ToList first, because setting DialogResult closes
                // the box and changes OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                {
                    // The box text is read from Mono's private msgbox_text field by reflection.
                    Boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.No;
                }
            };
            answerer.Start();
            MainWindow.Run(all.ToArray());
            // Stopped afterwards so it answers no boxes outside this run.
            answerer.Stop();
        }

        private static void AssertZeroErrorState()
        {
            // The state after the last broken entry is deleted: the list is empty and the
            // zero-error panels are shown.
            Assert.Equal("", Page("getElementById('optimized-pc-items').innerHTML"));
            Assert.False(Hidden("Optimizer_ZeroError_Div"));
            Assert.True(Hidden("Optimizer_Error_Div"));
            Assert.False(Hidden("homeNotificationNoError"));
            Assert.Equal("No invalid entries are found", Page("getElementById('labelOptimizerResultSection').textContent"));
        }

        /// <summary>
        /// Evaluates document.expr in the content page (main.html's frameWindow()).
        /// </summary>
        private static string Page(string expr)
        {
            return MainWindow.Eval("frameWindow().document." + expr);
        }

        private static bool Hidden(string id)
        {
            // Only the inline style attribute is read. Spaces are stripped so both "display:none"
            // and "display: none" match.
            return Page("getElementById('" + id + "').getAttribute('style')").Replace(" ", "").Contains("display:none");
        }

        private static void Click(string id)
        {
            // Uses the DOM click(), which fires the page's own handlers just as a user click
            // would.
            Page("getElementById('" + id + "').click()");
        }

        /// <summary>
        /// The id of the check box in the row that names the entry.
        /// </summary>
        private static string BoxOf(string valueName)
        {
            // Takes the first label whose text contains the name. The suffixes used here (_a, _b,
            // _c, _ok, _x, _y, _safe) never appear inside one another, so each name finds its own
            // row.
            return MainWindow.Eval("(function () { var l = frameWindow().document.getElementById('optimized-pc-items').getElementsByTagName('label');" +
                " for (var i = 0; i < l.length; i++) if (l[i].textContent.indexOf('" + valueName + "') >= 0) return l[i].getElementsByTagName('input')[0].id; })()");
        }

        private static string NewTag()
        {
            // Eight hex characters from the GUID, for example "VMOptPage_1a2b3c4d";
            // DeleteRunEntries matches on this prefix.
            return "VMOptPage_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static void AddRunEntry(string name, string command)
        {
            // CreateSubKey opens the Run key, or creates it if it is missing, so writing works on
            // a fresh registry.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue(name, command);
        }

        private static object RunValue(string name)
        {
            // Returns null both when the Run key is missing and when the value is missing.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                return run == null ? null : run.GetValue(name);
        }

        private static void DeleteRunEntries(string tag)
        {
            // Opened writable. DeleteValue with false does not throw for values that are already
            // gone.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (run != null)
                    foreach (string name in run.GetValueNames().Where(n => n.StartsWith(tag)))
                        run.DeleteValue(name, false);
        }
    }
}
