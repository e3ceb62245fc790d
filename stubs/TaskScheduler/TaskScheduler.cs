// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler), written for this portal:
// registered tasks live in memory for the life of the process, and nothing ever runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel { LUA, Highest }

    public enum TaskState { Disabled, Ready }

    public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6 }

    public enum TaskLogonType { Password }

    public enum TaskInstancesPolicy { StopExisting }

    [Flags]
    public enum DaysOfTheWeek
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64,
        AllDays = 127
    }

    [Flags]
    public enum MonthsOfTheYear { AllMonths = 4095 }

    [Flags]
    public enum WhichWeek { FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16, AllWeeks = 31 }

    public class TaskService : IDisposable
    {
        internal static readonly object Sync = new object();
        internal static readonly List<Task> Registered = new List<Task>();

        public TaskFolder RootFolder => new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        internal TaskFolder()
        {
        }

        public TaskCollection Tasks
        {
            get
            {
                lock (TaskService.Sync)
                {
                    return new TaskCollection(TaskService.Registered.ToList());
                }
            }
        }

        /// <summary>
        /// userId, password, logonType and sddl are ignored and the task lives only in memory; the
        /// library registers it with the Windows Task Scheduler under that account.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType,
            string userId, string password, TaskLogonType logonType, string sddl)
        {
            string name = (path ?? "").TrimStart('\\');
            if (name.Length == 0)
            {
                throw new ArgumentException("A task needs a name.", "path");
            }
            if (definition == null || definition.Actions.Count == 0)
            {
                throw new InvalidOperationException("A task definition needs at least one action.");
            }
            lock (TaskService.Sync)
            {
                int index = TaskService.Registered.FindIndex(t => Same(t.Name, name));
                if (index >= 0 && (createType & TaskCreation.Update) == 0)
                {
                    throw new InvalidOperationException("The task '" + name + "' already exists.");
                }
                if (index < 0 && (createType & TaskCreation.Create) == 0)
                {
                    throw new FileNotFoundException("The task '" + name + "' does not exist.");
                }
                Task task = new Task(name, definition);
                TaskService.Registered.RemoveAll(t => Same(t.Name, name));
                TaskService.Registered.Add(task);
                return task;
            }
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            string key = (name ?? "").TrimStart('\\');
            lock (TaskService.Sync)
            {
                int removed = TaskService.Registered.RemoveAll(t => Same(t.Name, key));
                if (removed == 0 && exceptionOnNotExists)
                {
                    throw new FileNotFoundException("The task '" + name + "' does not exist.");
                }
            }
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public class TaskCollection : IEnumerable<Task>
    {
        private readonly List<Task> tasks;

        internal TaskCollection(List<Task> tasks)
        {
            this.tasks = tasks;
        }

        public IEnumerator<Task> GetEnumerator() => tasks.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Task
    {
        private bool enabled = true;

        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }

        public TaskDefinition Definition { get; }

        public bool Enabled
        {
            get
            {
                lock (TaskService.Sync)
                {
                    return enabled;
                }
            }
            set
            {
                lock (TaskService.Sync)
                {
                    enabled = value;
                }
            }
        }

        public TaskState State => Enabled ? TaskState.Ready : TaskState.Disabled;

        public DateTime NextRunTime
        {
            get
            {
                if (!Enabled || Definition.Triggers.Count == 0)
                {
                    return DateTime.MinValue;
                }
                // Only the first trigger's start counts and a past start gives MinValue, even for
                // a recurring trigger; the library reports the next run over all triggers.
                DateTime start = Definition.Triggers[0].StartBoundary;
                return start > DateTime.Now ? start : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Always MinValue because nothing runs; the library gives the time of the last run.
        /// </summary>
        public DateTime LastRunTime => DateTime.MinValue;
    }

    public class TaskDefinition
    {
        internal TaskDefinition()
        {
        }

        public TaskPrincipal Principal { get; } = new TaskPrincipal();

        public TriggerCollection Triggers { get; } = new TriggerCollection();

        public ActionCollection Actions { get; } = new ActionCollection();

        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public TaskSettings Settings { get; } = new TaskSettings();
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public TimeSpan ExecutionTimeLimit { get; set; }

        public bool DisallowStartIfOnBatteries { get; set; }

        public bool StopIfGoingOnBatteries { get; set; }

        public IdleSettings IdleSettings { get; } = new IdleSettings();

        public TaskInstancesPolicy MultipleInstances { get; set; }
    }

    public class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; }
    }

    public abstract class TaskAction
    {
    }

    public class ExecAction : TaskAction
    {
        /// <summary>
        /// workingDirectory is dropped; the library keeps it as the action's WorkingDirectory.
        /// </summary>
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }

        public override string ToString()
        {
            return Path + " " + Arguments;
        }
    }

    public class ActionCollection
    {
        private readonly List<TaskAction> items = new List<TaskAction>();

        public int Count => items.Count;

        public TaskAction this[int index] => items[index];

        public TaskAction Add(TaskAction action)
        {
            items.Add(action);
            return action;
        }
    }

    public class TriggerCollection
    {
        private readonly List<Trigger> items = new List<Trigger>();

        public int Count => items.Count;

        public Trigger this[int index] => items[index];

        public Trigger Add(Trigger trigger)
        {
            items.Add(trigger);
            return trigger;
        }
    }

    public abstract class Trigger
    {
        protected Trigger()
        {
            EndBoundary = DateTime.MaxValue;
            Enabled = true;
        }

        public DateTime StartBoundary { get; set; }

        public DateTime EndBoundary { get; set; }

        public bool Enabled { get; set; }

        internal string At()
        {
            return "At " + StartBoundary.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        internal static string Names<T>(T flags, Func<T, string> name) where T : struct
        {
            int value = Convert.ToInt32(flags);
            List<string> parts = new List<string>();
            foreach (T item in System.Enum.GetValues(typeof(T)))
            {
                int bit = Convert.ToInt32(item);
                if (bit != 0 && (bit & (bit - 1)) == 0 && (value & bit) != 0)
                {
                    parts.Add(name(item));
                }
            }
            return string.Join(", ", parts);
        }
    }

    public class TimeTrigger : Trigger
    {
        public override string ToString()
        {
            return At() + " on " + StartBoundary.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; set; }

        public override string ToString()
        {
            return At() + (DaysInterval == 1 ? " every day" : " every " + DaysInterval + " days");
        }
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }

        public short WeeksInterval { get; set; }

        public override string ToString()
        {
            string every = WeeksInterval == 1 ? " every week" : " every " + WeeksInterval + " weeks";
            return At() + every + " on " + Names(DaysOfWeek, d => d.ToString());
        }
    }

    public class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear)
        {
            DaysOfMonth = new[] { dayOfMonth };
            MonthsOfYear = monthsOfYear;
        }

        public int[] DaysOfMonth { get; set; }

        public MonthsOfTheYear MonthsOfYear { get; set; }

        public override string ToString()
        {
            int[] days = DaysOfMonth ?? new int[0];
            string label = days.Length == 1 ? " on day " : " on days ";
            return At() + label + string.Join(", ", days) + " of every month";
        }
    }

    public class MonthlyDOWTrigger : Trigger
    {
        public MonthlyDOWTrigger(DaysOfTheWeek daysOfWeek, MonthsOfTheYear monthsOfYear, WhichWeek weeksOfMonth)
        {
            DaysOfWeek = daysOfWeek;
            MonthsOfYear = monthsOfYear;
            WeeksOfMonth = weeksOfMonth;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }

        public MonthsOfTheYear MonthsOfYear { get; set; }

        public WhichWeek WeeksOfMonth { get; set; }

        public override string ToString()
        {
            string weeks = WeeksOfMonth == WhichWeek.AllWeeks
                ? "every"
                : "the " + Names(WeeksOfMonth, w => w.ToString().Replace("Week", ""));
            return At() + " on " + weeks + " " + Names(DaysOfWeek, d => d.ToString()) + " of every month";
        }
    }
}
