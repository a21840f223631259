using System;
using Microsoft.Win32.TaskScheduler;

namespace ManagedLibrary
{
    /// <summary>
    /// One trigger of one drive's task. The task's name is "Intel_" + letter + "_" + serial.
    /// </summary>
    public class SchedulerItem
    {
        public String Name { get; set; }
        public String Letter { get; set; }
        public String SerialNumber { get; set; }
        public String Time { get; set; }
        public String NextRun { get; set; }
        public TaskTriggerType TriggerType { get; set; }
        public DateTime StartDate { get; set; }
        public DaysOfTheWeek Days { get; set; }
        public WhichWeek Weeks { get; set; }

        public SchedulerItem()
        {
        }

        /// <summary>
        /// The item as a load sees it. The serial is the rest of the name after the letter, so it
        /// may itself hold '_'.
        /// </summary>
        public SchedulerItem(String name, Trigger trigger)
        {
            Name = name;
            String[] parts = name.Split(new char[] { '_' }, 3);
            Letter = parts[1];
            SerialNumber = parts[2];
            TriggerType = trigger.TriggerType;
            StartDate = trigger.StartBoundary;
            // Formatted as createSchedulerItem formats it, so the two compare equal.
            Time = StartDate.ToString("t");
            if (trigger is WeeklyTrigger weekly)
            {
                Days = weekly.DaysOfWeek;
            }
            else if (trigger is MonthlyDOWTrigger monthly)
            {
                Days = monthly.DaysOfWeek;
                Weeks = monthly.WeeksOfMonth;
            }
        }

        public SchedulerItem(Task task, Trigger trigger) : this(task.Name, trigger)
        {
            NextRun = task.NextRunTime.ToString();
        }

        /// <summary>
        /// Same task, trigger type and time of day. A created daily item carries the Days and
        /// Weeks of its date while a loaded daily trigger has none, so daily compares neither.
        /// </summary>
        public override bool Equals(object obj)
        {
            SchedulerItem other = obj as SchedulerItem;
            if (other == null || Name != other.Name || TriggerType != other.TriggerType || Time != other.Time)
            {
                return false;
            }
            if (TriggerType == TaskTriggerType.Weekly)
            {
                return Days == other.Days;
            }
            if (TriggerType == TaskTriggerType.MonthlyDOW)
            {
                return Days == other.Days && Weeks == other.Weeks;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return (Name + "|" + Time).GetHashCode() ^ TriggerType.GetHashCode();
        }
    }
}
