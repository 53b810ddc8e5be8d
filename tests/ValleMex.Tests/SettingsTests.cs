using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ValleMex.Scheduling;
using ValleMex.UI.Pages;
using ValleMex.UserSettings;
using ValleMex.Utils.TaskScheduler;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// The settings page (settings.html in main.html's iframe, SettingsPage, the presenter), the
    /// scheduled scans it registers through ScanScheduler and Scheduler in the Task Scheduler
    /// stand-in, and -uninstall. Each child gets its own task file (TASKSCHEDULER_DIR) and
    /// schtasks.bin, and puts settings.xml back as it found it.
    /// </summary>
    [Collection("WebForm")]
    public class SettingsTests
    {
        private const string Scheduled = "NorleZoDriverWhiz_ScheduledScan|";

        [Fact]
        public void SchedulerTabLeavesTheChosenTask()
        {
            InChild.Run(typeof(SettingsTests), nameof(SchedulerTabInChild));
        }

        public static void SchedulerTabInChild()
        {
            SettingsChild.Run(() =>
            {
                ScheduleType.GetInstance().Id.Value = "option2";
                foreach (string day in Days)
                    DaysOfTheWeek.GetInstance().Set(day, day == "Monday");
                DateAndTime.GetInstance().Date.Value = "05/06/2031";
                DateAndTime.GetInstance().Time.Value = "07:15 AM";
                MainWindow.Run(30000);
                WebBrowser browser = MainWindow.Browser;

                // Home's Configure Now opens the scheduler tab, which shows the stored choice.
                InChild.RunInMessageLoop(() =>
                {
                    Home.PageClicked(Home.Buttons.ConfigureNow);
                    return () => Page(browser, "d.getElementById('schedulerSave') ? 'y' : ''") == "y";
                });
                Assert.EndsWith("settings.html?param1=dataTab2", MainWindow.Eval(browser, "frameWindow().location.href"));
                Assert.Equal("hidden||true|true|false|05/06/2031|07:15 AM", Page(browser,
                    "d.getElementById('dataTab1').className + '|' + d.getElementById('dataTab2').className + '|' + d.getElementById('option2').checked + '|' + d.getElementById('Monday').checked + '|' + d.getElementById('Tuesday').checked + '|' + d.getElementById('Date').value + '|' + d.getElementById('Time').value"));

                string exe = "|" + Application.ExecutablePath + "|-scheduled";
                SaveSchedule(browser, "option3", "Monday,Friday", "1/2/2030", "09:30 PM");
                // The date is read day first, so 1/2/2030 at 09:30 PM becomes 2030-02-01T21:30:00,
                // and the days are joined with ", ".
                Assert.Equal(new[] { Scheduled + "Weekly|2030-02-01T21:30:00|Monday, Friday" + exe }, SettingsChild.TaskList());
                SaveSchedule(browser, "option2", "", "01/02/2030", "09:30 PM");
                Assert.Equal(new[] { Scheduled + "Daily|2030-02-01T21:30:00|" + exe }, SettingsChild.TaskList());
                // 15/03/2030 gives 2030-03-15T08:00, which only parses day first.
                SaveSchedule(browser, "option1", "", "15/03/2030", "08:00 AM");
                Assert.Equal(new[] { Scheduled + "Time|2030-03-15T08:00:00|" + exe }, SettingsChild.TaskList());
                SaveSchedule(browser, "option4", "", "15/03/2030", "08:00 AM");
                Assert.Empty(SettingsChild.TaskList());
                // Off (option4) also reports saved, so four saves give four messages.
                Assert.Equal(4, SettingsChild.Messages.Count(m => m == "Scheduler settings have been saved."));

                // A date that does not exist is refused with a message; the old task is gone.
                SaveSchedule(browser, "option2", "", "01/02/2030", "09:30 PM");
                // The message list is cleared so that Messages[0] is the refusal.
                SettingsChild.Messages.Clear();
                // February has no 31st, so the date is refused. It is still stored as typed, as
                // the next check shows.
                SaveSchedule(browser, "option2", "", "31/02/2030", "09:30 PM");
                Assert.StartsWith("Bad Date - Time values where entered!", SettingsChild.Messages[0]);
                Assert.Empty(SettingsChild.TaskList());

                // The choice is kept for the next start.
                Assert.Equal("option2|31/02/2030|09:30 PM|False", ScheduleType.GetInstance().Id.Value + "|" + Stored("DateAndTime", "Date") + "|" + Stored("DateAndTime", "Time") + "|" + Stored("DaysOfTheWeek", "Monday"));
            });
        }

        [Fact]
        public void ScanAreasAndGeneralTabsKeepTheirValues()
        {
            InChild.Run(typeof(SettingsTests), nameof(ScanAreasAndGeneralInChild));
        }

        public static void ScanAreasAndGeneralInChild()
        {
            SettingsChild.Run(() =>
            {
                ScanAreas.GetInstance().IncludeUnplugged.Value = false;
                ScanAreas.GetInstance().IncludeSystemDevices.Value = true;
                ScanAreas.GetInstance().IncludeBrandedDriversOnly.Value = false;
                ScanAreas.GetInstance().DownloadFolder.Value = SettingsChild.Folder;
                GeneralSettings.GetInstance().RunApplicationAtStartupAndStartScan.Value = false;
                GeneralSettings.GetInstance().MinimizeToTrayOnClose.Value = true;
                MainWindow.Run(30000);
                WebBrowser browser = MainWindow.Browser;

                // Home's Customize Now opens the settings on the scan areas tab.
                InChild.RunInMessageLoop(() =>
                {
                    Home.PageClicked(Home.Buttons.CustomizeNow);
                    return () => Page(browser, "d.getElementById('scanAreasSave') ? 'y' : ''") == "y";
                });
                Assert.Equal("|false|true|false|" + SettingsChild.Folder, Page(browser,
                    "d.getElementById('dataTab1').className + '|' + d.getElementById('IncludeUnplugged').checked + '|' + d.getElementById('IncludeSystemDevices').checked + '|' + d.getElementById('IncludeBrandedDriversOnly').checked + '|' + d.getElementById('DownloadFolder').value"));

                string downloads = Path.Combine(SettingsChild.Folder, "downloads");
                Directory.CreateDirectory(downloads);
                Page(browser, "d.getElementById('IncludeUnplugged').checked = true; d.getElementById('IncludeSystemDevices').checked = false; d.getElementById('IncludeBrandedDriversOnly').checked = true; d.getElementById('DownloadFolder').value = '" + downloads + "'; d.getElementById('scanAreasSave').click()");
                Assert.Equal("Scan Areas settings have been saved.", SettingsChild.Messages.Single());
                // _scanner is a private static field of SettingsPage. This checks that the live
                // scanner took the values, not only settings.xml.
                var scanner = (Scanner.DriversScanner)typeof(SettingsPage).GetField("_scanner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal("True|False|True|" + downloads, scanner.IncludeUnplugged + "|" + scanner.IncludeSystemDevices + "|" + scanner.IncludeBrandedDriversOnly + "|" + scanner.DownloadsFolder);
                Assert.Equal("True|False|True|" + downloads, Stored("ScanAreas", "IncludeUnplugged") + "|" + Stored("ScanAreas", "IncludeSystemDevices") + "|" + Stored("ScanAreas", "IncludeBrandedDriversOnly") + "|" + Stored("ScanAreas", "DownloadFolder"));

                // General tab: the run-at-startup box goes through ElementClicked to OnSettingsClick,
                // which flips the setting and writes the box back; saving registers the logon task.
                Page(browser, "d.getElementById('tabLink3').click()");
                Assert.Equal("en|false|Minimize to system tray", Page(browser, "d.getElementById('Language').value + '|' + d.getElementById('settings_General_RunApplicationAtStartupAndStartScan').checked + '|' + d.getElementById('MinimizeToTrayOnClose').value"));
                Page(browser, "d.getElementById('settings_General_RunApplicationAtStartupAndStartScan').click()");
                Assert.True(GeneralSettings.GetInstance().RunApplicationAtStartupAndStartScan.Value);
                Assert.Equal("true", Page(browser, "'' + d.getElementById('settings_General_RunApplicationAtStartupAndStartScan').checked"));
                Page(browser, "d.getElementById('MinimizeToTrayOnClose').value = 'Exit Driver Whiz'; d.getElementById('generalSave').click()");
                Assert.Equal("General settings have been saved.", SettingsChild.Messages.Last());
                Assert.Equal("en|True|False", Stored("GeneralSettings", "Language") + "|" + Stored("GeneralSettings", "RunApplicationAtStartupAndStartScan") + "|" + Stored("GeneralSettings", "MinimizeToTrayOnClose"));
                // A logon trigger has no start time, so its boundary is DateTime.MinValue and its
                // days are empty.
                Assert.Equal(new[] { "NorleZoDriverWhiz_AutorunOnStartup|Logon|0001-01-01T00:00:00||" + Application.ExecutablePath + "|-boot" }, SettingsChild.TaskList());
            });
        }

        [Fact]
        public void SavedTasksSurviveARestart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vm-tasks-" + Guid.NewGuid().ToString("N"));
            // SettingsChild.Run takes this folder instead of making its own and does not delete
            // it. That lets all three runs share tasks.xml and first.txt.
            Environment.SetEnvironmentVariable("VM_TEST_TASKS", folder);
            try
            {
                InChild.Run(typeof(SettingsTests), nameof(FirstRunInChild));
                // The Task Scheduler lost the tasks: the restart registers them again, with their times.
                File.Delete(Path.Combine(folder, "tasks.xml"));
                InChild.Run(typeof(SettingsTests), nameof(SecondRunInChild));
                InChild.Run(typeof(SettingsTests), nameof(ThirdRunInChild));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VM_TEST_TASKS", null);
                Directory.Delete(folder, true);
            }
        }

        public static void FirstRunInChild()
        {
            SettingsChild.Run(() =>
            {
                SetSchedule("option3", "Monday,Friday", "01/02/2030", "09:30 PM");
                ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), true);
                ScanScheduler.GetInstance().OnStartup(true);
                // Kept so the second run can compare its rebuilt list line by line.
                File.WriteAllLines(Path.Combine(SettingsChild.Folder, "first.txt"), SettingsChild.TaskList());
                // The scheduled scan, the daily task and the logon task.
                Assert.Equal(3, SettingsChild.TaskList().Length);
            });
        }

        /// <summary>
        /// After a restart the first use of the scheduler (here saving the general settings with
        /// run at startup on) leaves the tasks as they were; then every task is turned off.
        /// </summary>
        public static void SecondRunInChild()
        {
            SettingsChild.Run(() =>
            {
                // After tasks.xml is gone, this first scheduler use must bring back the same three
                // lines, times included.
                ScanScheduler.GetInstance().OnStartup(true);
                Assert.Equal(File.ReadAllLines(Path.Combine(SettingsChild.Folder, "first.txt")), SettingsChild.TaskList());
                SetSchedule("option4", "", "01/02/2030", "09:30 PM");
                ScanScheduler.GetInstance().OnStartup(false);
                Assert.Empty(SettingsChild.TaskList());
            });
        }

        /// <summary>
        /// Removed tasks stay removed after the next restart.
        /// </summary>
        public static void ThirdRunInChild()
        {
            SettingsChild.Run(() =>
            {
                // The shared folder still holds the second run's files, so nothing may come back
                // here.
                ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), false);
                Assert.Empty(SettingsChild.TaskList());
            });
        }

        [Fact]
        public void ARemovedTaskNoLongerRuns()
        {
            InChild.Run(typeof(SettingsTests), nameof(RemovedTaskInChild));
        }

        public static void RemovedTaskInChild()
        {
            SettingsChild.Run(() =>
            {
                int runs = 0;
                TaskInfo.Activated += (s, e) => runs++;
                // The trigger starts two seconds from now, and the 3.5 s sleep passes that with
                // margin. runs stays 0 only if removal cancels the pending activation.
                var trigger = new Microsoft.Win32.TaskScheduler.DailyTrigger(1) { StartBoundary = DateTime.Now.AddSeconds(2) };
                Scheduler.CreateTask("VMTest_Removed", Application.ExecutablePath, "-scheduled", "", trigger, TaskType.Internal);
                Scheduler.RemoveTask("VMTest_Removed");
                System.Threading.Thread.Sleep(3500);
                Assert.Equal(0, runs);
            });
        }

        [Fact]
        public void DatesDaysAndOptionsGiveTheirTasks()
        {
            InChild.Run(typeof(SettingsTests), nameof(DatesDaysAndOptionsInChild));
        }

        public static void DatesDaysAndOptionsInChild()
        {
            SettingsChild.Run(() =>
            {
                string exe = "|" + Application.ExecutablePath + "|-scheduled";
                // Day and month get their leading zero; a date that does not exist, a 24-hour time
                // or another date order is refused with a message and leaves no scheduled scan.
                SetSchedule("option2", "", "1/2/2030", "09:30 PM");
                Assert.Equal(new[] { Scheduled + "Daily|2030-02-01T21:30:00|" + exe }, SettingsChild.TaskList());
                Assert.Equal("01/02/2030", Stored("DateAndTime", "Date"));
                // 2030 is not a leap year, 21:30 is a 24-hour time, and the last date is year
                // first. All three are refused.
                foreach (var bad in new[] { new[] { "29/02/2030", "09:30 PM" }, new[] { "01/02/2030", "21:30" }, new[] { "2030/02/01", "09:30 PM" } })
                {
                    SettingsChild.Messages.Clear();
                    // A good save before each bad one, so each empty list proves the old task was
                    // dropped.
                    SetSchedule("option2", "", "1/2/2030", "09:30 PM");
                    SetSchedule("option2", "", bad[0], bad[1]);
                    Assert.StartsWith("Bad Date - Time values where entered!", SettingsChild.Messages.Single());
                    Assert.Empty(SettingsChild.TaskList());
                }

                // Sunday is the scheduler's first day.
                SetSchedule("option3", "Sunday,Monday,Saturday", "01/02/2030", "09:30 PM");
                Assert.Equal(new[] { Scheduled + "Weekly|2030-02-01T21:30:00|Sunday, Monday, Saturday" + exe }, SettingsChild.TaskList());

                // Off removes the scheduled and the hidden daily scan, not the start with Windows.
                ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), true);
                ScanScheduler.GetInstance().OnStartup(true);
                Assert.Equal(3, SettingsChild.TaskList().Length);
                SetSchedule("option4", "", "01/02/2030", "09:30 PM");
                // Only the logon task is left after off.
                Assert.Equal(new[] { "NorleZoDriverWhiz_AutorunOnStartup" }, SettingsChild.TaskList().Select(t => t.Split('|')[0]));
            });
        }

        [Fact]
        public void UninstallRemovesTheTasksAndEndsRunningCopies()
        {
            InChild.Run(typeof(SettingsTests), nameof(UninstallInChild));
        }

        public static void UninstallInChild()
        {
            SettingsChild.Run(() =>
            {
                SetSchedule("option2", "", "01/02/2030", "09:30 PM");
                ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), true);
                ScanScheduler.GetInstance().OnStartup(true);
                Assert.Equal(3, SettingsChild.TaskList().Length);

                // A running copy (waiting out -delay) and this test process, which has ValleMex.exe
                // loaded too: -uninstall ends only the copy.
                string exe = Path.Combine(Application.StartupPath, "ValleMex.exe");
                // -delay=60 keeps the copy alive, and the sleep gives it time to start before
                // -uninstall looks for it.
                using (var copy = Start(exe, "-delay=60", Application.StartupPath))
                {
                    try
                    {
                        System.Threading.Thread.Sleep(1500);
                        using (var uninstall = Start(exe, "-uninstall", SettingsChild.Folder))
                        {
                            Assert.True(uninstall.WaitForExit(60000));
                            Assert.Equal(0, uninstall.ExitCode);
                        }
                        // The copy ends well inside its 60 s delay only if -uninstall ended it.
                        Assert.True(copy.WaitForExit(10000));
                        Assert.Empty(SettingsChild.TaskList());
                    }
                    finally
                    {
                        // Kill the copy if an assert failed, so no process outlives the test.
                        if (!copy.HasExited)
                            copy.Kill();
                    }
                }
            });
        }

        private static System.Diagnostics.Process Start(string exe, string args, string folder)
        {
            // The exe path is quoted so a path with spaces stays one argument to mono.
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = folder
            });
        }

        /// <summary>
        /// The scheduler tab's save without the page: type, days, date and time, then Apply.
        /// </summary>
        private static void SetSchedule(string type, string days, string date, string time)
        {
            ScheduleType.GetInstance().Id.Value = type;
            foreach (string day in Days)
                DaysOfTheWeek.GetInstance().Set(day, ("," + days + ",").Contains("," + day + ","));
            DateAndTime.GetInstance().Date.Value = date;
            DateAndTime.GetInstance().Time.Value = time;
            ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
        }

        private static readonly string[] Days = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// What a user does on the scheduler tab: pick the type, the days, date and time; Save.
        /// </summary>
        private static void SaveSchedule(WebBrowser browser, string type, string days, string date, string time)
        {
            // Date, time and type are spliced into the script unquoted, so they must not contain a
            // quote. Days match as whole comma-separated names.
            Page(browser, "d.getElementById('" + type + "').checked = true; ['" + string.Join("','", Days) + "'].forEach(function (n) { d.getElementById(n).checked = '," + days + ",'.indexOf(',' + n + ',') >= 0; }); " +
                "d.getElementById('Date').value = '" + date + "'; d.getElementById('Time').value = '" + time + "'; d.getElementById('schedulerSave').click()");
        }

        /// <summary>
        /// The value settings.xml holds now.
        /// </summary>
        private static string Stored(string group, string name)
        {
            // Read fresh on every call, so it shows what was last written. A missing name gives
            // null through the explicit string cast.
            return (string)XDocument.Load(Path.Combine(Application.StartupPath, "settings.xml")).Root.Element(group).Element(name);
        }

        /// <summary>
        /// Script in the settings page's document (d).
        /// </summary>
        private static string Page(WebBrowser browser, string script)
        {
            // Scripts with a statement or a click run inside an inner function that returns '', so
            // only a pure expression gives back a value. A ';' inside a string literal also counts
            // as a statement.
            return MainWindow.Eval(browser, "(function (d) { return " + (script.Contains(";") || script.Contains("click()") ? "(function () { " + script + "; return ''; })()" : script) + "; })(frameWindow().document)");
        }
    }

    /// <summary>
    /// What each child needs: the network, its own task file and schtasks.bin, message boxes
    /// answered (their texts kept), and settings.xml restored afterwards.
    /// </summary>
    internal static class SettingsChild
    {
        /// <summary>
        /// The registered tasks as "name|trigger|start|days|path|arguments".
        /// </summary>
        public static string[] TaskList()
        {
            // No task file yet means no tasks.
            if (!File.Exists(TaskFile))
                return new string[0];
            return XDocument.Load(TaskFile).Root.Elements("Task").Select(t =>
            {
                XElement trigger = t.Element("Trigger"), exec = t.Element("Exec");
                return t.Attribute("Name").Value + "|" + trigger.Attribute("Type").Value + "|" + trigger.Attribute("StartBoundary").Value + "|" +
                    (string)trigger.Attribute("DaysOfWeek") + "|" + exec.Attribute("Path").Value + "|" + exec.Attribute("Arguments").Value;
            }).ToArray();
        }

        public static readonly List<string> Messages = new List<string>();
        public static string Folder;

        public static string TaskFile
        {
            get { return Path.Combine(Folder, "tasks.xml"); }
        }

        public static void Run(Action body)
        {
            Folder = Environment.GetEnvironmentVariable("VM_TEST_TASKS");
            // Only a folder this run made itself is deleted afterwards; a shared one is left to
            // the test that set it.
            bool own = Folder == null;
            if (own)
                Folder = Path.Combine(Path.GetTempPath(), "vm-tasks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Every child gets its own task file and schtasks.bin, so tests do not see each
            // other's tasks.
            Environment.SetEnvironmentVariable("TASKSCHEDULER_DIR", Folder);
            Tasks.DefaultFileName = Path.Combine(Folder, "schtasks.bin");
            string settings = Path.Combine(Application.StartupPath, "settings.xml");
            // Read before the body, so the finally block can put settings.xml back exactly as it
            // was.
            string saved = File.ReadAllText(settings);
            // A WinForms timer ticks on the UI thread while a message loop runs, including a modal
            // box's own loop. So it can close boxes that would otherwise block the test.
            var closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) =>
            {
                // Copied to a list first, because closing a form changes OpenForms while it is
                // being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // msgbox_text is a private field. Without it, the window title is kept
                    // instead.
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Messages.Add(text == null ? f.Text : (string)text.GetValue(f));
                    f.Close();
                }
            };
            closer.Start();
            try
            {
                TestNetwork.EnsureStarted();
                body();
            }
            finally
            {
                // The timer stops before settings.xml is rewritten, so no box is handled after
                // cleanup.
                closer.Stop();
                File.WriteAllText(settings, saved);
                if (own)
                    Directory.Delete(Folder, true);
            }
        }
    }
}
