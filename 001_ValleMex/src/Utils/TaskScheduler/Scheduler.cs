/*
 * Registers program launches with the Windows Task Scheduler through the
 * Microsoft.Win32.TaskScheduler wrapper, and keeps a saved list of them in a Tasks collection. All
 * entry points share one static TaskService, which CheckService recreates on demand if its first
 * creation failed. The trigger-based CreateTask is the common path: it records the task in the
 * saved list and, for tasks flagged External, builds and registers a definition in the scheduler's
 * root folder. The TaskInfo overload, CreateWeeklyTask and Autorun each build a trigger and call
 * it, while RemoveTask clears a name from both the list and the root folder.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using IO = System.IO;

namespace ValleMex.Utils.TaskScheduler
{
    public class Scheduler
    {
        public class SchedulerException : Exception
        {
            public SchedulerException() : base() { }
            public SchedulerException(string message) : base(message) { }
        }

        /// <summary>
        /// Each day is one bit, so days combine with |. For example, MON | WED | FRI = 2 + 8 + 32 =
        /// 42, and ALL = 127 sets all seven bits.
        /// </summary>
        [Flags]
        public enum Days
        {
            None = 0,
            SUN = 1,
            MON = 2,
            TUE = 4,
            WED = 8,
            THU = 16,
            FRI = 32,
            SAT = 64,
            ALL = 127
        }

        #region Private Fields
        /// <summary>
        /// The scheduler name Autorun looks up, creates and removes.
        /// </summary>
        private const string TaskName_Autorun = "RC_NorleZoDriverWhiz_Autorun";
        /// <summary>
        /// Null while TaskService creation has failed; CheckService retries creating it before any
        /// scheduler call.
        /// </summary>
        private static TaskService taskService = null;
        private static Tasks tasks = null;
        #endregion

        #region Public Properties
        public static Tasks Tasks
        {
            get { return tasks; }
            private set { tasks = value; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Re-registers at startup, without saving again (addToTasks false), every saved task the
        /// scheduler no longer has (a daily or weekly task keeps its saved start time).
        /// This assumes Tasks.Load returns a non-null collection.
        /// </summary>
        static Scheduler()
        {
            CreateTaskService();
            tasks = Tasks.Load();

            foreach (TaskInfo task in tasks)
            {
                if (taskService == null || taskService.FindTask(task.Name, false) == null)
                    CreateTask(task, false);
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Returns false only when a fresh creation attempt also fails, so callers skip every
        /// scheduler call in that case.
        /// </summary>
        private static bool CheckService()
        {
            if (taskService == null)
                CreateTaskService();

            return (taskService != null);
        }

        /// <summary>
        /// On a scheduler at version 1.2 or later, the task is set to run with highest privileges
        /// under the built-in Administrators group (SID S-1-5-32-544). The battery and idle
        /// settings apply at every version, so the task neither waits on nor stops for battery
        /// power or idle state.
        /// </summary>
        private static void PrepareTaskDefinitionFlags(ref TaskDefinition td)
        {
            if (taskService.HighestSupportedVersion >= new Version(1, 2))
            {
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Settings.StartWhenAvailable = false;
                td.Principal.GroupId = "S-1-5-32-544";
                td.Principal.LogonType = TaskLogonType.Group;
            }
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.RunOnlyIfIdle = false;
        }

        private static string GetCurrentUser()
        {
            return (string.IsNullOrEmpty(Environment.UserDomainName) ? Environment.UserName : string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName));
        }
        #endregion

        #region Public Functions

        #region Tasks

        private static void CreateTaskService()
        {
            try
            {
                // If this throws, the error is logged and taskService keeps its previous value.
                taskService = new TaskService();
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Scheduler\nCreateTaskService");
            }
        }

        public static void RemoveTask(string taskName)
        {
            // Ignore empty values
            if (string.IsNullOrEmpty(taskName))
                return;

            // When the service is unavailable, this returns before the saved list is touched, so
            // the name stays in the list.
            if (!CheckService()) return;

            if (tasks != null)
            {
                tasks.Remove(taskName);
                tasks.Save();
            }
            try
            {
                // Only the root folder is searched, so a task of the same name in a subfolder is
                // left alone.
                foreach (var t in taskService.RootFolder.GetTasks(null))
                    if (t.Name == taskName) taskService.RootFolder.DeleteTask(taskName);
            }
            catch (Exception e)
            {
                Notifier.DebugError(e);
            }
        }

        /// <summary>
        /// Returns every task, in any folder, that has at least one trigger of exactly the same
        /// runtime type as the given trigger; subclasses of that type do not match. It returns null
        /// when the service is unavailable. Tasks whose definition throws while being read are
        /// skipped.
        /// </summary>
        public static List<Task> EnumerateTasks(Trigger trigger)
        {
            if (!CheckService()) return null;

            var matchingTasks = new List<Task>();

            // An empty pattern matches every name, and true makes the search recurse into
            // subfolders.
            foreach (Task t in taskService.FindAllTasks(new System.Text.RegularExpressions.Regex(""), true))
            {
                try
                {
                    if (t.Definition == null)
                        continue;

                    if (t.Definition.Triggers == null)
                        continue;

                    if (t.Definition.Triggers.Count < 1)
                        continue;

                    bool can_add = false;
                    foreach (Trigger taskTrigger in t.Definition.Triggers)
                    {
                        if (taskTrigger.GetType() == trigger.GetType())
                        {
                            can_add = true;
                            break;
                        }
                    }
                    if (can_add)
                        matchingTasks.Add(t);
                }
                catch (Exception) { }

            }
            return matchingTasks;
        }

        /// <summary>
        /// Returns without doing anything when the type is None, or when the name or path is empty.
        /// The saved list is updated before registration, so a task is saved even when it is not
        /// External or when registration fails. Saving replaces any entry with the same name.
        /// </summary>
        public static void CreateTask(string taskName, string execPath, string args, string description, Trigger trigger, TaskType type, bool addToTasks = true)
        {
            if (type == TaskType.None)
                return;

            // Ignore empty values
            if (string.IsNullOrEmpty(taskName))
                return;

            // Ignore empty values
            if (string.IsNullOrEmpty(execPath))
                return;

            // Make space if empty
            if (args == null)
                args = "";

            // Make space if empty
            if (description == null)
                description = "";

            // Save
            if (addToTasks)
            {
                // Created on first save when the constructor left no list loaded.
                if (tasks == null)
                    tasks = new Tasks();

                if (tasks != null)
                {
                    if (tasks.HasTask(taskName))
                        tasks.Remove(taskName);

                    tasks.Add(new TaskInfo(taskName, execPath, args, description, trigger, type));
                    tasks.Save();
                }
            }

            // Ignore remainder that has to do with task scheduler
            if ((type & TaskType.External) != TaskType.External)
                return;

            // Only External tasks reach this point; all others live only in the saved list.
            if (!CheckService()) return;

            try
            {
                TaskDefinition td = taskService.NewTask();
                td.RegistrationInfo.Description = description;
                td.Triggers.Add(trigger);
                // The working directory is the folder holding the executable.
                td.Actions.Add(new ExecAction(execPath, args, IO.Path.GetDirectoryName(execPath)));
                PrepareTaskDefinitionFlags(ref td);
                // Schedulers at version 1.2 or later get no user and the
                // InteractiveTokenOrPassword logon type; older ones get the current user and
                // InteractiveToken.
                bool supportsV2 = taskService.HighestSupportedVersion >= new Version(1, 2);
                // CreateOrUpdate overwrites a registered task with the same name, so calling this
                // again with new settings replaces the task instead of failing.
                taskService.RootFolder.RegisterTaskDefinition(taskName, td,
                    TaskCreation.CreateOrUpdate | TaskCreation.IgnoreRegistrationTriggers,
                    supportsV2 ? null : GetCurrentUser(),
                    null,
                    supportsV2 ? TaskLogonType.InteractiveTokenOrPassword : TaskLogonType.InteractiveToken
                    );
            }
            catch (SchedulerException e)
            {
                Notifier.DebugError(e);
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Scheduler\nCreateWeeklyTask");
                return;
            }
        }

        /// <summary>
        /// Rebuilds a trigger from the saved trigger type. Daily repeats every day and Weekly every
        /// week, both from the saved start time. Time and Logon triggers get no start boundary. Any
        /// other type leaves the trigger null before it is passed on, and every exception here is
        /// swallowed.
        /// </summary>
        public static void CreateTask(TaskInfo taskInfo, bool addToTasks = true)
        {
            // Abort null parameter
            if (taskInfo == null)
                return;

            try
            {
                Trigger trigger = null;
                switch (taskInfo.TriggerType)
                {
                    case TaskTriggerType.Daily:
                        trigger = new DailyTrigger() { DaysInterval = 1, StartBoundary = taskInfo.Start };
                        break;

                    case TaskTriggerType.Weekly:
                        // The Days bit values line up with DaysOfTheWeek, so the cast keeps
                        // the day selection.
                        trigger = new WeeklyTrigger((DaysOfTheWeek)taskInfo.Days) { WeeksInterval = 1, StartBoundary = taskInfo.Start };
                        break;

                    case TaskTriggerType.Time:
                        trigger = new TimeTrigger();
                        break;

                    case TaskTriggerType.Logon:
                        trigger = new LogonTrigger();
                        break;
                }

                CreateTask(taskInfo.Name, taskInfo.ExecPath, taskInfo.Args, taskInfo.Description, trigger, taskInfo.Type, addToTasks);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a weekly trigger that fires every week from start on the chosen days, then calls
        /// CreateTask, which also saves the task. Days.None returns without creating anything.
        /// </summary>
        public static void CreateWeeklyTask(
                string taskName,
                string execPath,
                string args,
                string description,
                Days days,
                DateTime start,
                TaskType taskType)
        {
            // Ignore empty values
            if (string.IsNullOrEmpty(taskName))
                return;

            // Ignore empty values
            if (string.IsNullOrEmpty(execPath))
                return;

            // Make space if empty
            if (args == null)
                args = "";

            // Make space if empty
            if (description == null)
                description = "";

            // Ignore empty days
            if (days == Days.None)
                return;

            try
            {
                var wt = new WeeklyTrigger((DaysOfTheWeek)days) { WeeksInterval = 1 };
                wt.StartBoundary = start;

                CreateTask(taskName, execPath, args, description, wt, taskType);
            }
            catch (SchedulerException e)
            {
                Notifier.DebugError(e);
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Scheduler\nCreateWeeklyTask");
                return;
            }
        }
        #endregion

        #region Autorun
        /// <summary>
        /// Enabling searches all folders for the autorun task and creates a logon-triggered,
        /// External task for the running executable only if none exists. Disabling goes through
        /// RemoveTask, which also drops the name from the saved list.
        /// </summary>
        private static void Autorun(bool enable)
        {
            if (!CheckService()) return;
            try
            {
                Task t = taskService.FindTask(TaskName_Autorun, true);

                if (enable)
                {
                    if (t == null)
                        CreateTask(
                            TaskName_Autorun,
                            Application.ExecutablePath,
                            "",
                            "Launches Driver Whiz after Windows Boot",
                            new LogonTrigger(),
                            TaskType.External);
                }
                else
                {
                    RemoveTask(TaskName_Autorun);
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Scheduler\nAutorun");
            }
        }
        #endregion

        #endregion
    }

    /// <summary>
    /// Carries an executable path and its arguments; both are set only through the constructor.
    /// </summary>
    public class TaskInfoEventArgs : EventArgs
    {
        public string ExecPath { get; private set; }
        public string Args { get; private set; }

        public TaskInfoEventArgs(string execPath, string args)
        {
            ExecPath = execPath;
            Args = args;
        }
    }
}
