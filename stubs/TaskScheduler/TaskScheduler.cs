// Stand-in for the TaskScheduler library (namespace Microsoft.Win32.TaskScheduler), whose
// TaskService needs Windows' Task Scheduler service. Only the members that the client library
// calls are here. A registered task is kept as one file "<name>.task" in the folder Tasks under
// the user's local application data, so that another process finds and deletes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    public class TaskService : IDisposable
    {
        internal static readonly string TasksDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks");

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// The registered task of that name, or null when there is none.
        /// </summary>
        public Task GetTask(string taskName)
        {
            var path = TaskFolder.pathOf(taskName);
            return File.Exists(path) ? new Task(TaskDefinition.read(path)) : null;
        }

        /// <summary>
        /// This releases nothing in this stub; the library's TaskService ends its connection to the
        /// Task Scheduler service here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        internal static string pathOf(string taskName)
        {
            return Path.Combine(TaskService.TasksDirectory, taskName + ".task");
        }

        /// <summary>
        /// Registers the task, replacing one of the same name.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(TaskService.TasksDirectory);
            definition.write(pathOf(path));
            return new Task(definition);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            var path = pathOf(name);
            if (!File.Exists(path) && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No task is registered as " + name, path);
            }
            File.Delete(path);
        }
    }

    public class Task
    {
        internal Task(TaskDefinition definition)
        {
            Definition = definition;
        }

        public TaskDefinition Definition { get; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        /// <summary>
        /// These are plain lists of one trigger type and one action type here; the library's
        /// collections take any trigger or action type.
        /// </summary>
        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();

        internal void write(string path)
        {
            var lines = new List<string>
            {
                "Description=" + RegistrationInfo.Description,
                "Author=" + RegistrationInfo.Author,
                "Enabled=" + Settings.Enabled,
                "RunLevel=" + Principal.RunLevel
            };
            foreach (var trigger in Triggers)
            {
                lines.Add("DailyTrigger=" + trigger.StartBoundary.ToString("s") + "\t" + trigger.DaysInterval + "\t" + trigger.Enabled);
            }
            foreach (var action in Actions)
            {
                lines.Add("ExecAction=" + action.Path + "\t" + action.Arguments + "\t" + action.WorkingDirectory);
            }
            File.WriteAllLines(path, lines);
        }

        internal static TaskDefinition read(string path)
        {
            var definition = new TaskDefinition();
            foreach (var line in File.ReadAllLines(path))
            {
                var at = line.IndexOf('=');
                var value = line.Substring(at + 1);
                var fields = value.Split('\t');
                switch (line.Substring(0, at))
                {
                    case "Description": definition.RegistrationInfo.Description = value; break;
                    case "Author": definition.RegistrationInfo.Author = value; break;
                    case "Enabled": definition.Settings.Enabled = bool.Parse(value); break;
                    case "RunLevel": definition.Principal.RunLevel = (TaskRunLevel)Enum.Parse(typeof(TaskRunLevel), value); break;
                    case "DailyTrigger":
                        definition.Triggers.Add(new DailyTrigger
                        {
                            StartBoundary = DateTime.ParseExact(fields[0], "s", CultureInfo.InvariantCulture),
                            DaysInterval = short.Parse(fields[1]),
                            Enabled = bool.Parse(fields[2])
                        });
                        break;
                    case "ExecAction": definition.Actions.Add(new ExecAction(fields[0], fields[1], fields[2])); break;
                }
            }
            return definition;
        }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class DailyTrigger
    {
        public DateTime StartBoundary { get; set; }
        public short DaysInterval { get; set; } = 1;
        public bool Enabled { get; set; } = true;
    }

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
}
