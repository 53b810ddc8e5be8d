/*
 * Keeps a persisted list of scheduled commands and fires them in process. A TaskInfo whose type
 * includes Internal arms its own timer for the next start time today or, for weekly tasks,
 * tomorrow; when it fires, the shared static Activated event carries ExecPath and Args. Tasks
 * holds the list and runs a timer that fires one second after each midnight, re-arms itself and
 * calls Update on every task, so timers missed or spent on one day are set again the next. Load
 * and Save store the list as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using ValleMex.Utils;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ValleMex.Utils.TaskScheduler
{
    /// <summary>
    /// Both is Internal plus External, so Update's Internal bit test arms timers for Internal and
    /// Both tasks alike.
    /// </summary>
    [Flags]
    public enum TaskType
    {
        None = 0,
        Internal = 1,
        External = 2,
        Both = 3
    }
    /// <summary>
    /// XmlSerializer builds instances through the parameterless constructor and fills the public
    /// read/write properties; the internal timer is not written.
    /// </summary>
    [Serializable]
    public class TaskInfo
    {
        string _taskName;
        string _execPath;
        string _args;
        string _description;

        TaskTriggerType _triggerType;
        TaskType _type;

        DateTime _start;
        /// <summary>
        /// Read as bit flags where day n of DayOfWeek is bit 2^n: Sunday is 1, Wednesday 8,
        /// Saturday 64.
        /// </summary>
        Scheduler.Days _days;

        /// <summary>
        /// Each instance owns one timer; the constructors hook OnTimer to it, and Tasks.Remove
        /// stops it.
        /// </summary>
        internal Timer timer = new Timer();

        public string Name
        {
            get { return _taskName; }
            set { _taskName = value; }
        }
        public string ExecPath
        {
            get { return _execPath; }
            set { _execPath = value; }
        }
        public string Args
        {
            get { return _args; }
            set { _args = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public TaskTriggerType TriggerType
        {
            get { return _triggerType; }
            set { _triggerType = value; }
        }
        public TaskType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public DateTime Start
        {
            get { return _start; }
            set { _start = value; }
        }
        public Scheduler.Days Days
        {
            get { return _days; }
            set { _days = value; }
        }

        /// <summary>
        /// Properties are set before Update so the timer is armed from the final values; any
        /// exception is logged and leaves the object partly filled rather than failing
        /// construction.
        /// </summary>
        public TaskInfo(
            string taskName, string execPath, string args, string description, TaskTriggerType triggerType, DateTime start, Scheduler.Days days, TaskType taskType
        )
        {
            try
            {
                Name = taskName;
                ExecPath = execPath;
                Args = args;
                Description = description;
                TriggerType = triggerType;
                Type = taskType;

                Days = days;
                Start = start;
                timer.Elapsed += new ElapsedEventHandler(OnTimer);
                Update();
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, ToString() + "\nConstructor1");
            }
        }
        /// <summary>
        /// With type None, Update returns at once; properties the serializer sets afterwards do not
        /// arm the timer until Update runs again.
        /// </summary>
        public TaskInfo()
            : this("", "", "", "", TaskTriggerType.Custom, DateTime.MinValue, Scheduler.Days.None, TaskType.None)
        {
        }
        /// <summary>
        /// A null trigger leaves TriggerType, Start and Days at their default values.
        /// </summary>
        public TaskInfo(string taskName, string execPath, string args, string description, Trigger trigger, TaskType taskType)
        {
            timer = new Timer();
            try
            {
                Name = taskName;
                ExecPath = execPath;
                Args = args;
                Description = description;
                Type = taskType;

                if (trigger != null)
                {
                    TriggerType = trigger.TriggerType;

                    // Exact type checks, so a subclass of these trigger types matches none of the
                    // branches; a daily trigger sets only Start, leaving Days as it was.
                    if (trigger.GetType() == typeof(LogonTrigger))
                    {
                        Start = DateTime.MinValue;
                        Days = Scheduler.Days.None;
                    }
                    else if (trigger.GetType() == typeof(DailyTrigger))
                    {
                        DailyTrigger daily = (DailyTrigger)trigger;
                        Start = daily.StartBoundary;
                    }
                    else if (trigger.GetType() == typeof(WeeklyTrigger))
                    {
                        WeeklyTrigger weekly = (WeeklyTrigger)trigger;
                        Start = weekly.StartBoundary;
                        // The library's day flags are cast bit for bit, so they must use the same
                        // bit layout Update tests.
                        Days = (Scheduler.Days)weekly.DaysOfWeek;
                    }
                }
                timer.Elapsed += new ElapsedEventHandler(OnTimer);
                Update();
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, ToString() + "\nConstructor2");
            }
        }

        public void Update()
        {
            // Only tasks with the Internal bit run in process; External-only tasks never arm the
            // timer.
            if ((Type & TaskType.Internal) != TaskType.Internal)
                return;
            // Stopping first keeps an earlier interval from still firing after a re-arm.
            timer.Stop();

            if (TriggerType == TaskTriggerType.Daily)
            {
                DateTime now = DateTime.Now;
                // Target is today at Start's time of day. Example: now 09:00, Start 14:30 gives
                // 19,800,000 ms; with Start 08:00 the value is negative and nothing is armed until
                // the midnight pass of Tasks.
                int diff = (int)((new DateTime(now.Year, now.Month, now.Day, Start.Hour, Start.Minute, Start.Second) - DateTime.Now).TotalMilliseconds);
                if (diff >= 0)
                {
                    timer.Interval = diff;
                    timer.Start();
                    return;
                }

            }
            else if (TriggerType == TaskTriggerType.Weekly)
            {
                // The target starts as today and moves to tomorrow only when today is not a
                // flagged day.
                DateTime now = DateTime.Now, target = DateTime.Now;

                // Example: on a Wednesday the flag is 2^3 = 8, and Days must contain bit 8 for
                // today to count.
                int todayFlag = (int)Math.Pow(2, (int)now.DayOfWeek);
                if (((int)Days & todayFlag) != todayFlag) //if today is not the day
                {
                    int tomorrowFlag = (int)Math.Pow(2, (int)(now.AddDays(1).DayOfWeek));
                    if (((int)Days & tomorrowFlag) != tomorrowFlag) //if tommorrow is not the day
                        return;
                    else //tommotow is the day
                        target = now.AddDays(1);
                }

                // Example: Tuesday 22:00, Days holding only Wednesday, Start 06:00 gives target
                // Wednesday 06:00 and 28,800,000 ms. If today is flagged but its time has passed,
                // the value is negative and tomorrow is not tried.
                int diff = (int)((new DateTime(target.Year, target.Month, target.Day, Start.Hour, Start.Minute, Start.Second) - DateTime.Now).TotalMilliseconds);
                if (diff >= 0)
                {
                    timer.Interval = diff;
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Static, so one subscription hears every task; the sender passed is the string
        /// "TaskActivated", not the TaskInfo.
        /// </summary>
        public static event EventHandler<TaskInfoEventArgs> Activated;
        static void OnActivated(TaskInfoEventArgs e)
        {
            // The local copy keeps a handler removed between the null check and the call from
            // causing a null invocation.
            EventHandler<TaskInfoEventArgs> tmp = Activated;
            if (tmp != null) tmp("TaskActivated", e);
        }

        void OnTimer(object sender, ElapsedEventArgs e)
        {
            // Stopped before raising so the task fires once per arming instead of repeating at the
            // same interval.
            timer.Stop();
            OnActivated(new TaskInfoEventArgs(ExecPath, Args));
        }
    }

    /// <summary>
    /// Creating any Tasks starts its midnight timer, including the empty list Load makes before
    /// reading a file.
    /// </summary>
    public class Tasks : List<TaskInfo>
    {
        public Tasks()
        {
            timer.Elapsed += new ElapsedEventHandler(OnTimer);
            UpdateInterval();
        }

        void UpdateInterval()
        {
            timer.Stop();
            DateTime tomorrow = DateTime.Now.AddDays(1);
            // Example: at 23:00:00 the interval is 3,601,000 ms; the extra second puts
            // DateTime.Now on the new date when Update runs.
            timer.Interval = (int)(new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 0, 0, 1) - DateTime.Now).TotalMilliseconds;
            timer.Start();
        }

        /// <summary>
        /// A bare file name, so it resolves against the current working directory.
        /// </summary>
        private static string defFileName = "schtasks.bin";
        public static string DefaultFileName { get { return defFileName; } set { defFileName = value; } }

        Timer timer = new Timer();

        /// <summary>
        /// An empty name or a missing file yields a fresh empty list. A read error is reported and
        /// the first empty list comes back with its timer still running.
        /// </summary>
        public static Tasks Load(string fileName)
        {
            var result = new Tasks();
            if (string.IsNullOrEmpty(fileName))
                return result;
            if (!System.IO.File.Exists(fileName))
                return result;
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Tasks));
                if (serializer != null)
                {
                    using (var fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        Tasks empty = result;
                        result = serializer.Deserialize(fs) as Tasks;
                        // Deserializing creates a second Tasks with its own timer, so the
                        // discarded first list's timer is released to stop duplicate midnight
                        // passes.
                        empty.timer.Dispose();
                    }
                    // A file holding no Tasks still yields a usable empty list.
                    if (result == null)
                        result = new Tasks();
                }
            }
            catch (Exception e)
            {
                Utils.Notifier.DebugError(e);
            }
            return result;
        }
        public static Tasks Load()
        {
            return Load(DefaultFileName);
        }

        /// <summary>
        /// All Save overloads funnel into Save(fileName, tasks), which uses DefaultFileName when no
        /// name is given.
        /// </summary>
        public static void Save(Tasks tasks)
        {
            Save(DefaultFileName, tasks);
        }
        public void Save(string fileName)
        {
            Save(fileName, this);
        }
        public void Save()
        {
            Save(DefaultFileName);
        }
        /// <summary>
        /// A null list is not written, so the previous file stays as it was.
        /// </summary>
        public static void Save(string fileName, Tasks tasks)
        {
            if (string.IsNullOrEmpty(fileName))
                return;
            if (tasks == null)
                return;
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Tasks));
                if (serializer != null)
                {
                    // FileMode.Create truncates any existing file, so the whole list is rewritten
                    // each time.
                    using (var fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
                    {
                        serializer.Serialize(fs, tasks);
                    }
                }
            }
            catch (Exception e)
            {
                Notifier.DebugError(e);
            }
        }

        /// <summary>
        /// Removes every match, walking backwards so RemoveAt does not shift items not yet visited.
        /// A removed task's timer is stopped, so it no longer raises Activated.
        /// </summary>
        public void Remove(string taskName)
        {
            try
            {
                for (int i = Count - 1; i >= 0; i--)
                    if (this[i].Name == taskName)
                    {
                        this[i].timer.Stop();
                        RemoveAt(i);
                    }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Name matching is an exact, case-sensitive string comparison; any exception counts as not
        /// found.
        /// </summary>
        public bool HasTask(string taskName)
        {
            try
            {
                for (int i = Count - 1; i >= 0; i--)
                    if (this[i].Name == taskName)
                        return true;
            }
            catch (Exception)
            {

            }
            return false;
        }

        void OnTimer(object sender, ElapsedEventArgs e)
        {
            // The midnight timer is re-armed first, then every task recomputes its timer against
            // the new day.
            UpdateInterval();
            Update();
        }

        public void Update()
        {
            // ToArray takes a copy, so the list can change during the loop without breaking the
            // iteration.
            foreach (TaskInfo task in ToArray())
                task.Update();
        }
    }
}
