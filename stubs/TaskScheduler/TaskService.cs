// Stand-in for Windows' Task Scheduler service as NuGet's TaskScheduler package (namespace
// Microsoft.Win32.TaskScheduler) shows it: only the members ValleMex calls. Registered tasks
// (name, description, triggers with their times and days, action path and arguments) are kept in
// an XML file, so another process sees, changes and removes them. Tasks are never launched.
// The file is tasks.xml in the folder named by the environment variable TASKSCHEDULER_DIR, or
// else in <LocalApplicationData>/TaskScheduler (~/.local/share/TaskScheduler under Mono).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6, IgnoreRegistrationTriggers = 0x20 }

    public enum TaskLogonType { InteractiveToken = 3, Group = 4, InteractiveTokenOrPassword = 6 }

    public enum TaskRunLevel { LUA, Highest }

    public class TaskService
    {
        /// <summary>1.2 is the level of Task Scheduler 2.0 (principals, run levels).</summary>
        public Version HighestSupportedVersion { get { return new Version(1, 2); } }

        /// <summary>Only the root folder exists.</summary>
        public TaskFolder RootFolder { get { return new TaskFolder(); } }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public Task[] FindAllTasks(Regex filter, bool searchAllFolders = true)
        {
            return RootFolder.GetTasks(filter);
        }

        /// <summary>The task of that name, or null.</summary>
        public Task FindTask(string name, bool searchAllFolders = true)
        {
            return TaskStore.Load().FirstOrDefault(t => t.Name == name);
        }
    }

    public class TaskFolder
    {
        public Task[] GetTasks(Regex filter = null)
        {
            return TaskStore.Load().Where(t => filter == null || filter.IsMatch(t.Name)).ToArray();
        }

        public void DeleteTask(string name)
        {
            List<Task> tasks = TaskStore.Load();
            if (tasks.RemoveAll(t => t.Name == name) == 0)
                throw new FileNotFoundException("No task named " + name);
            TaskStore.Save(tasks);
        }

        /// <summary>
        /// Stores the definition under the name. Create fails for an existing name and Update for
        /// a missing one; user, password and logon type are accepted and not kept.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            List<Task> tasks = TaskStore.Load();
            bool exists = tasks.RemoveAll(t => t.Name == path) > 0;
            if (exists && (createType & TaskCreation.Update) == 0)
                throw new InvalidOperationException("A task named " + path + " already exists");
            if (!exists && (createType & TaskCreation.Create) == 0)
                throw new FileNotFoundException("No task named " + path);
            tasks.Add(new Task(path, definition));
            TaskStore.Save(tasks);
            return TaskStore.Load().First(t => t.Name == path);
        }
    }

    public class Task
    {
        public string Name { get; private set; }
        public TaskDefinition Definition { get; private set; }

        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }
    }

    /// <summary>Reads and writes the task file; every call works on the file as it is now.</summary>
    static class TaskStore
    {
        static string FilePath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("TASKSCHEDULER_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
                return Path.Combine(dir, "tasks.xml");
            }
        }

        internal static List<Task> Load()
        {
            if (!File.Exists(FilePath))
                return new List<Task>();
            return XDocument.Load(FilePath).Root.Elements("Task").Select(e => new Task((string)e.Attribute("Name"), TaskDefinition.Read(e))).ToList();
        }

        /// <summary>Written to a temporary file first and then moved over the old one, so a reader
        /// in another process sees either the old list or the new one.</summary>
        internal static void Save(List<Task> tasks)
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var doc = new XDocument(new XElement("Tasks", tasks.Select(t =>
            {
                var e = new XElement("Task", new XAttribute("Name", t.Name));
                t.Definition.Write(e);
                return e;
            })));
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            doc.Save(tmp);
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        internal static string ToText(DateTime value)
        {
            return XmlConvert.ToString(value, XmlDateTimeSerializationMode.RoundtripKind);
        }

        internal static DateTime ToDate(XAttribute value)
        {
            return XmlConvert.ToDateTime((string)value, XmlDateTimeSerializationMode.RoundtripKind);
        }
    }
}
