// Stand-in for Windows' Task Scheduler (see TaskService.cs): a task's definition and its
// triggers. Description, triggers and exec actions are kept in the task file; principal and
// settings are accepted and not kept (nothing here runs a task).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Only five of the library's trigger types are defined here, with its numeric values; types
    /// such as Boot and Idle have no member.
    /// </summary>
    public enum TaskTriggerType { Time = 1, Daily = 2, Weekly = 3, Logon = 9, Custom = 12 }

    /// <summary>
    /// The library also defines AllDays for all seven flags; this stub does not.
    /// </summary>
    [Flags]
    public enum DaysOfTheWeek { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; private set; }
        public TriggerCollection Triggers { get; private set; }
        public ActionCollection Actions { get; private set; }
        public TaskPrincipal Principal { get; private set; }
        public TaskSettings Settings { get; private set; }

        internal TaskDefinition()
        {
            RegistrationInfo = new RegistrationInfo();
            Triggers = new TriggerCollection();
            Actions = new ActionCollection();
            Principal = new TaskPrincipal();
            Settings = new TaskSettings();
        }

        internal void Write(XElement task)
        {
            task.Add(new XElement("Description", RegistrationInfo.Description ?? ""));
            foreach (Trigger t in Triggers)
                task.Add(t.Write());
            foreach (ExecAction a in Actions)
                task.Add(new XElement("Exec", new XAttribute("Path", a.Path ?? ""), new XAttribute("Arguments", a.Arguments ?? ""), new XAttribute("WorkingDirectory", a.WorkingDirectory ?? "")));
        }

        internal static TaskDefinition Read(XElement task)
        {
            var td = new TaskDefinition();
            td.RegistrationInfo.Description = (string)task.Element("Description");
            foreach (XElement e in task.Elements("Trigger"))
                td.Triggers.Add(Trigger.Read(e));
            foreach (XElement e in task.Elements("Exec"))
                td.Actions.Add(new ExecAction((string)e.Attribute("Path"), (string)e.Attribute("Arguments"), (string)e.Attribute("WorkingDirectory")));
            return td;
        }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
        public string GroupId { get; set; }
        public TaskLogonType LogonType { get; set; }
    }

    public class TaskSettings
    {
        public TaskSettings() { IdleSettings = new IdleSettings(); }
        public bool StartWhenAvailable { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public IdleSettings IdleSettings { get; private set; }
    }

    public class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; }
    }

    public class TriggerCollection : List<Trigger>
    {
        public new void Add(Trigger trigger)
        {
            if (trigger == null)
                throw new ArgumentNullException("trigger");
            base.Add(trigger);
        }
    }

    /// <summary>
    /// This holds only ExecAction, unlike the library's collection of the Action base type, which
    /// also takes other kinds of action.
    /// </summary>
    public class ActionCollection : List<ExecAction> { }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    /// <summary>StartBoundary stays DateTime.MinValue until it is set.</summary>
    public abstract class Trigger
    {
        protected Trigger(TaskTriggerType type)
        {
            TriggerType = type;
            Enabled = true;
        }
        public TaskTriggerType TriggerType { get; private set; }
        public DateTime StartBoundary { get; set; }
        public bool Enabled { get; set; }

        internal XElement Write()
        {
            var e = new XElement("Trigger", new XAttribute("Type", TriggerType), new XAttribute("StartBoundary", TaskStore.ToText(StartBoundary)), new XAttribute("Enabled", Enabled));
            WriteDetails(e);
            return e;
        }

        protected virtual void WriteDetails(XElement e) { }
        protected virtual void ReadDetails(XElement e) { }

        internal static Trigger Read(XElement e)
        {
            Trigger t;
            switch ((TaskTriggerType)Enum.Parse(typeof(TaskTriggerType), (string)e.Attribute("Type")))
            {
                case TaskTriggerType.Daily: t = new DailyTrigger(); break;
                case TaskTriggerType.Weekly: t = new WeeklyTrigger(); break;
                case TaskTriggerType.Logon: t = new LogonTrigger(); break;
                default: t = new TimeTrigger(); break;
            }
            t.StartBoundary = TaskStore.ToDate(e.Attribute("StartBoundary"));
            t.Enabled = (bool)e.Attribute("Enabled");
            t.ReadDetails(e);
            return t;
        }
    }

    /// <summary>Runs once, at StartBoundary.</summary>
    public class TimeTrigger : Trigger
    {
        public TimeTrigger() : base(TaskTriggerType.Time) { }
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1) : base(TaskTriggerType.Daily) { DaysInterval = daysInterval; }
        public short DaysInterval { get; set; }
        protected override void WriteDetails(XElement e) { e.Add(new XAttribute("DaysInterval", DaysInterval)); }
        protected override void ReadDetails(XElement e) { DaysInterval = (short)(int)e.Attribute("DaysInterval"); }
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1) : base(TaskTriggerType.Weekly)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }
        protected override void WriteDetails(XElement e) { e.Add(new XAttribute("DaysOfWeek", DaysOfWeek), new XAttribute("WeeksInterval", WeeksInterval)); }
        protected override void ReadDetails(XElement e)
        {
            DaysOfWeek = (DaysOfTheWeek)Enum.Parse(typeof(DaysOfTheWeek), (string)e.Attribute("DaysOfWeek"));
            WeeksInterval = (short)(int)e.Attribute("WeeksInterval");
        }
    }

    /// <summary>Runs when a user logs on, after Delay.</summary>
    public class LogonTrigger : Trigger
    {
        public LogonTrigger() : base(TaskTriggerType.Logon) { }
        public TimeSpan Delay { get; set; }
        protected override void WriteDetails(XElement e) { e.Add(new XAttribute("Delay", XmlConvert.ToString(Delay))); }
        protected override void ReadDetails(XElement e) { Delay = XmlConvert.ToTimeSpan((string)e.Attribute("Delay")); }
    }
}
