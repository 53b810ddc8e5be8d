/*
 * Creates and removes the Windows Task Scheduler entries that relaunch the executable for a
 * user-scheduled scan, a daily scan and a start after logon, each under a fixed task name so it
 * can be found again. A single shared instance handles all calls. Apply and DailyTask first delete
 * their task, then normalize and parse the user's date and time, and recreate the task only if
 * parsing succeeds. The remove methods delete by the same names. Dialog texts and task
 * descriptions are translated with a language code read once, when the type is initialized.
 */
using System.Windows.Forms;
using System;

using ValleMex.Utils.TaskScheduler;
using ValleMex.UserSettings;
using ValleMex.Language;

using Microsoft.Win32.TaskScheduler;
using System.Globalization;

namespace ValleMex.Scheduling
{
    public class ScanScheduler
    {
        //Singleton implementation
        private static ScanScheduler _this = null;


        /// <summary>
        /// Creating and removing a task both go through these fixed names, so renaming one leaves
        /// any task made under the old name in place.
        /// </summary>
        private const string TaskScheduledScan = "NorleZoDriverWhiz_ScheduledScan";
        private const string TaskAutorun     = "NorleZoDriverWhiz_AutorunOnStartup";
        private const string DailyHiddenScan = "NorleZoDriverWhiz_DailyScan";
        const string Format = "dd/mm/yyyy hh:mm";
        /// <summary>
        /// Read once when ScanScheduler's static fields are initialized, so later changes to the
        /// language setting do not reach these strings.
        /// </summary>
        public static string LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();
        private ScanScheduler()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call;
        /// the private constructor leaves this as the only way to get one.
        /// </summary>
        public static ScanScheduler GetInstance()
        {
            if(_this != null)
                return _this;
            return _this = new ScanScheduler();
        }

        public void Apply(ScheduleType type, DateAndTime datetime, UserSettings.DaysOfTheWeek days)
        {
            const string dateTimeFormat = "dd/MM/yyyy hh:mm tt";
            // The old task is deleted before the input is checked, so a failed parse below leaves
            // no scheduled scan at all, and an Id outside the four cases also leaves it cleared.
            Scheduler.RemoveTask(TaskScheduledScan);
            DateTime date = DateTime.Now;
            String[] dateArray = datetime.Date.Value.Split('/');
            if (dateArray.Length == 3)
            {
                // Pads a single-digit day and month so the exact dd/MM format can match, e.g. day
                // 5 and month 3 become 05 and 03. The padded value is written back into the
                // caller's DateAndTime. Input that does not split into three parts is left as is
                // and fails parsing.
                if (dateArray[0].Length < 2) { dateArray[0] = "0" + dateArray[0]; }
                if (dateArray[1].Length < 2) { dateArray[1] = "0" + dateArray[1]; }
                datetime.Date.Value = dateArray[0] + "/" + dateArray[1] + "/" + dateArray[2];
            }
            
            string date_time = datetime.Date.Value + " " + datetime.Time.Value;
            // Parsing is exact and culture-invariant, so the time must be a two-digit 12-hour
            // value with AM or PM, such as 09:30 PM; a 24-hour value such as 21:30 fails.
            bool success = DateTime.TryParseExact(date_time, dateTimeFormat,
                                                  CultureInfo.InvariantCulture,
                                                  DateTimeStyles.None, out date);
            if (!success)
            {
                MessageBox.Show(ValleMex.Language.translate.getLangString("Bad Date - Time values where entered!",LanguageCode) + Environment.NewLine 
                            + ValleMex.Language.translate.getLangString("Please make sure they follow this format: ",LanguageCode) + Format, 
                                "Driver Whiz");
                return;
            }
            Trigger trigger = null;
            switch (type.Id.Value)
            {
                case "option1":

                    trigger = new TimeTrigger();
                    trigger.StartBoundary = date;
                    trigger.Enabled = true;
                    Utils.TaskScheduler.Scheduler.CreateTask(
                        ScanScheduler.TaskScheduledScan,
                        Application.ExecutablePath,
                        "-scheduled",
                         ValleMex.Language.translate.getLangString("Driver Whiz scheduled scan", LanguageCode),
                        trigger, TaskType.Both, true);

                    break;
                
                case "option2":

                    trigger = new DailyTrigger(1);
                    trigger.StartBoundary = date;
                    Utils.TaskScheduler.Scheduler.CreateTask(
                        ScanScheduler.TaskScheduledScan,
                        Application.ExecutablePath,
                        "-scheduled",
                         ValleMex.Language.translate.getLangString("Driver Whiz scheduled daily scan", LanguageCode), 
                        trigger, TaskType.Both, true);

                    break;
                
                case "option3":

                    // The cast assumes the bits from GetFlags line up with the library's
                    // DaysOfTheWeek values; the 1 means every week.
                    trigger = new WeeklyTrigger((Microsoft.Win32.TaskScheduler.DaysOfTheWeek)days.GetFlags(), 1);
                    trigger.StartBoundary = date;
                    Utils.TaskScheduler.Scheduler.CreateTask(
                        ScanScheduler.TaskScheduledScan,
                        Application.ExecutablePath,
                        "-scheduled",
                         ValleMex.Language.translate.getLangString("Driver Whiz scheduled weekly scan", LanguageCode), 
                        trigger, TaskType.Both, true);

                    break;
                
                case "option4":

                    // Turns scheduled scanning off: the scheduled and daily tasks are removed, and
                    // the logon task stays.
                    RemoveAllExceptStartUpLaunch();
                    break;
            }
        }

        public void DailyTask(DateAndTime datetime, bool add)
        {
            // Always removes first, so calling with add false just deletes the daily task, while
            // add true replaces it.
            Utils.TaskScheduler.Scheduler.RemoveTask(DailyHiddenScan);
            if (!add) return;
            const string dateTimeFormat = "dd/MM/yyyy hh:mm tt";
            DateTime date = DateTime.Now;
            
            string[] dateArray = datetime.Date.Value.Split('/');
            if (dateArray.Length == 3)
            {
                if (dateArray[0].Length < 2) { dateArray[0] = "0" + dateArray[0]; }
                if (dateArray[1].Length < 2) { dateArray[1] = "0" + dateArray[1]; }
                datetime.Date.Value = dateArray[0] + "/" + dateArray[1] + "/" + dateArray[2];
            }

            string date_time = datetime.Date.Value + " " + datetime.Time.Value;
            bool success = DateTime.TryParseExact(date_time, dateTimeFormat,
                                                  CultureInfo.InvariantCulture,
                                                  DateTimeStyles.None, out date);
            if (!success)
            {
                MessageBox.Show(ValleMex.Language.translate.getLangString("Bad Date - Time values where entered!", LanguageCode) + Environment.NewLine
                            + ValleMex.Language.translate.getLangString("Please make sure they follow this format: ", LanguageCode) + Format, 
                            "Driver Whiz");
                return;
            }
            // Parsing matches Apply; on success this task repeats every day from that moment and
            // passes -dailyScan instead of -scheduled.
            Trigger trigger = new DailyTrigger(1);
            trigger.StartBoundary = date;
            Utils.TaskScheduler.Scheduler.CreateTask(
                ScanScheduler.DailyHiddenScan,
                Application.ExecutablePath,
                "-dailyScan",
                ValleMex.Language.translate.getLangString("Driver Whiz scheduled daily scan", LanguageCode), 
                trigger, TaskType.Both, true);
        }

        public void OnStartup(bool add)
        {
            if (add)
            {
                // Starts the executable with -boot when the user logs on, held back by 30 seconds.
                LogonTrigger trigger = new LogonTrigger();
                trigger.Delay = new TimeSpan(0, 0, 30);
                Utils.TaskScheduler.Scheduler.CreateTask(
                    ScanScheduler.TaskAutorun,
                    Application.ExecutablePath,
                    "-boot",
                     ValleMex.Language.translate.getLangString("Launches Driver Whiz after Windows Boot", LanguageCode),
                    trigger, TaskType.External, true);
            }
            else
            {
                Utils.TaskScheduler.Scheduler.RemoveTask(ScanScheduler.TaskAutorun);
            }
        }

        public void RemoveAll()
        {
            // Removes all three task names, including the logon launch that
            // RemoveAllExceptStartUpLaunch keeps.
            Utils.TaskScheduler.Scheduler.RemoveTask(ScanScheduler.TaskAutorun);
            Utils.TaskScheduler.Scheduler.RemoveTask(ScanScheduler.TaskScheduledScan);
            Utils.TaskScheduler.Scheduler.RemoveTask(ScanScheduler.DailyHiddenScan);
        }

        public void RemoveAllExceptStartUpLaunch()
        {
            Utils.TaskScheduler.Scheduler.RemoveTask(ScanScheduler.TaskScheduledScan);
            Utils.TaskScheduler.Scheduler.RemoveTask(ScanScheduler.DailyHiddenScan);
        }

    }



}
