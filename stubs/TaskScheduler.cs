// Stand-in for the Windows Task Scheduler (namespace Microsoft.Win32.TaskScheduler), which under
// Mono cannot be reached: registered tasks live in one in-memory store for the process, shared by
// every TaskService, and nothing is ever run. Only the members ManagedLibrary calls are here.
// Enum values follow Task Scheduler 2.0's documented numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskTriggerType { Daily = 2, Weekly = 3, MonthlyDOW = 5 }

    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127
    }

    [Flags]
    public enum WhichWeek : short { FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16, AllWeeks = 31 }

    [Flags]
    public enum MonthsOfTheYear : short { AllMonths = 4095 }

    public enum TaskLogonType { InteractiveToken = 3, ServiceAccount = 5 }

    public enum TaskRunLevel { Highest = 1 }

    public enum TaskCompatibility { V2 = 2 }

    public enum TaskCreation { Update = 4, CreateOrUpdate = 6 }

    public class TaskService
    {
        internal static readonly Dictionary<String, TaskDefinition> store = new Dictionary<String, TaskDefinition>();

        public Version HighestSupportedVersion
        {
            get { return new Version(1, 2); }
        }

        public TaskFolder RootFolder
        {
            get { return new TaskFolder(); }
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public Task FindTask(String name, bool searchAllFolders)
        {
            lock (store)
            {
                return store.ContainsKey(name) ? new Task(name, store[name]) : null;
            }
        }

        public Task[] FindAllTasks(Regex filter, bool searchAllFolders)
        {
            lock (store)
            {
                return store.Where(t => filter.IsMatch(t.Key)).Select(t => new Task(t.Key, t.Value)).ToArray();
            }
        }
    }

    public class TaskFolder
    {
        /// <summary>
        /// Stores the definition under the name. A logon type given here becomes the task's own;
        /// without one the task keeps its definition's. The user is not kept.
        /// </summary>
        public void RegisterTaskDefinition(String path, TaskDefinition definition, TaskCreation createType = TaskCreation.CreateOrUpdate, String userId = null, String password = null, TaskLogonType? logonType = null, String sddl = null)
        {
            lock (TaskService.store)
            {
                definition.Principal.LogonType = logonType ?? definition.Principal.LogonType;
                TaskService.store[path] = definition;
            }
        }

        public void DeleteTask(String name)
        {
            lock (TaskService.store)
            {
                TaskService.store.Remove(name);
            }
        }
    }

    public class Task
    {
        internal Task(String name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public String Name { get; }
        public TaskDefinition Definition { get; }

        /// <summary>
        /// The earliest time, at or after now and not before its start boundary, at which one of
        /// the triggers fires at its start boundary's time of day; MinValue when none does.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                DateTime now = DateTime.Now;
                DateTime next = DateTime.MinValue;
                foreach (Trigger trigger in Definition.Triggers)
                {
                    DateTime start = trigger.StartBoundary;
                    for (DateTime day = (now > start ? now : start).Date; day < now.Date.AddDays(400); day = day.AddDays(1))
                    {
                        DateTime run = day + start.TimeOfDay;
                        if (run >= now && run >= start && trigger.FiresOn(day))
                        {
                            if (next == DateTime.MinValue || run < next)
                            {
                                next = run;
                            }
                            break;
                        }
                    }
                }
                return next;
            }
        }
    }

    public class TaskDefinition
    {
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
    }

    public class TaskSettings
    {
        public bool Hidden { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public TaskCompatibility Compatibility { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    /// <summary>
    /// Nothing is run here, so the command is not kept.
    /// </summary>
    public class ExecAction
    {
        public ExecAction(String path, String arguments, String workingDirectory)
        {
        }
    }

    public abstract class Trigger
    {
        protected Trigger(TaskTriggerType triggerType)
        {
            TriggerType = triggerType;
        }

        public TaskTriggerType TriggerType { get; }
        public DateTime StartBoundary { get; set; }

        internal abstract bool FiresOn(DateTime day);

        internal static bool IsOn(DaysOfTheWeek days, DateTime day)
        {
            return ((int)days & (1 << (int)day.DayOfWeek)) != 0;
        }
    }

    /// <summary>
    /// Fires every day; the interval is taken as 1.
    /// </summary>
    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval) : base(TaskTriggerType.Daily)
        {
        }

        internal override bool FiresOn(DateTime day)
        {
            return true;
        }
    }

    /// <summary>
    /// Fires every week on its days; the interval is taken as 1.
    /// </summary>
    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval) : base(TaskTriggerType.Weekly)
        {
            DaysOfWeek = daysOfWeek;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }

        internal override bool FiresOn(DateTime day)
        {
            return IsOn(DaysOfWeek, day);
        }
    }

    /// <summary>
    /// Fires in every month on its weekdays in its weeks: the first week is days 1-7, the second
    /// 8-14 and so on, the last week the month's last seven days.
    /// </summary>
    public class MonthlyDOWTrigger : Trigger
    {
        public MonthlyDOWTrigger(DaysOfTheWeek daysOfWeek, MonthsOfTheYear monthsOfYear, WhichWeek weeksOfMonth) : base(TaskTriggerType.MonthlyDOW)
        {
            DaysOfWeek = daysOfWeek;
            WeeksOfMonth = weeksOfMonth;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public WhichWeek WeeksOfMonth { get; set; }

        internal override bool FiresOn(DateTime day)
        {
            int weeks = 1 << ((day.Day - 1) / 7);
            if (day.Day > DateTime.DaysInMonth(day.Year, day.Month) - 7)
            {
                weeks |= (int)WhichWeek.LastWeek;
            }
            return IsOn(DaysOfWeek, day) && ((int)WeeksOfMonth & weeks) != 0;
        }
    }
}
