/*
 * Keeps a list of Windows Task Scheduler triggers, one item per trigger, for tasks whose names
 * carry the prefix that createSchedulerItem puts on names, and creates, checks and removes such
 * per-drive triggers. Loading runs on a BackgroundWorker: setting Devices or SelectedDevice, or
 * calling updateSchedulerItems, starts a load unless one is already running. When a load
 * completes, the selected device's next run is sent through NextScheduledItemEvent, and then
 * SchedulerItems raises its change. createSchedulerItem and isValidSchedulerItem build a candidate
 * and test it against the loaded list; schedule and removeTask write to the service but do not
 * touch the list themselves.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Interfaces;
using ManagedTDK;
using Microsoft.Win32.TaskScheduler;

namespace ManagedLibrary
{
    public class Scheduler : IScheduler, INotifyPropertyChanged
    {
        /// <summary>
        /// Week-of-month numbers as GetWeek computes them; the enum only supplies the case labels
        /// there.
        /// </summary>
        private enum MONTHLYDOW
        {
            TASK_FIRST_WEEK = 1,
            TASK_SECOND_WEEK = 2,
            TASK_THIRD_WEEK = 3,
            TASK_FOURTH_WEEK = 4,
            TASK_LAST_WEEK = 5
        }

        /// <summary>
        /// One worker serves every reload; a start request while it is busy is dropped, and the
        /// load already running supplies the list.
        /// </summary>
        private BackgroundWorker worker;
        public event PropertyChangedEventHandler PropertyChanged;
        public event NextScheduledItemHandler NextScheduledItemEvent;
        private List<IDevice> devices;
        /// <summary>
        /// Written on the worker thread by Worker_DoWork and read by the duplicate checks and
        /// GetNextOptimizer; it stays null until the first load finishes.
        /// </summary>
        private List<SchedulerItem> schedulerItems;
        private IDevice selectedDevice;

        public Scheduler()
        {
            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs after each load. The next-run lookup comes first. The field is then assigned to
        /// itself through the property only to raise PropertyChanged, since Worker_DoWork set the
        /// field directly.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            GetNextOptimizer();
            SchedulerItems = schedulerItems;
        }

        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The pattern matches the prefix anywhere in a task name, which covers every name
            // createSchedulerItem builds.
            TaskService service = new TaskService();
            Task[] tasks = service.FindAllTasks(new Regex("Intel_"), false);
            // A task with three triggers yields three items, all sharing the task's name. The list
            // is filled before it replaces the last one, so callers never see it partly loaded.
            List<SchedulerItem> items = new List<SchedulerItem>();
            foreach (Task task in tasks)
            {
                foreach (Trigger trigger in task.Definition.Triggers)
                {
                    items.Add(new SchedulerItem(task, trigger));
                }
            }
            schedulerItems = items;
        }

        /// <summary>
        /// Starts a reload on the worker; ignored while one is running.
        /// </summary>
        public virtual void updateSchedulerItems()
        {
            if(!worker.IsBusy)
                worker.RunWorkerAsync();
        }

        public List<IDevice> Devices
        {
            get { return devices; }
            set
            {
                // The new list is stored before the reload starts, and listeners are told
                // afterwards; isValidSchedulerItem with all set reads this same list.
                devices = value;
                if(!worker.IsBusy)
                    worker.RunWorkerAsync();
                NotifyPropertyChanged("Devices");
            }
        }

        public List<SchedulerItem> SchedulerItems
        {
            get { return schedulerItems; }
            private set
            {
                schedulerItems = value;
                NotifyPropertyChanged("SchedulerItems");
            }
        }

        public IDevice SelectedDevice
        {
            get { return selectedDevice; }
            set
            {
                // Stored first so that GetNextOptimizer, which runs when the started load
                // completes, reports for this device.
                selectedDevice = value;
                updateSchedulerItems();
                NotifyPropertyChanged("SelectedDevice");
            }
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Adds one trigger, built from the item's TriggerType and StartDate, to the task named by
        /// schedulerItem.Name. A trigger equal to one already in SchedulerItems is skipped. A
        /// TriggerType other than daily, weekly or monthly-by-weekday adds nothing. In both cases a
        /// newly made definition is not registered either.
        /// </summary>
        public virtual void schedule(SchedulerItem schedulerItem, String exePath)
        {
            TaskService service = new TaskService();
            bool taskNeedsSave = false;

            Task task = null;
            TaskDefinition definition = null;
            // The lookup is by exact name; an existing task keeps its action and settings and only
            // gains the trigger.
            if ((task = service.FindTask(schedulerItem.Name, false)) == null)
            {
                definition = service.NewTask();
                // For letter D and serial X9 the program gets the arguments "-drive_letter D
                // -drive_serial X9 -trim scheduled".
                definition.Actions.Add(new ExecAction(exePath, "-drive_letter " + schedulerItem.Letter + " -drive_serial " + schedulerItem.SerialNumber + " -trim scheduled", null));
                definition.Settings.Hidden = false;
                definition.Principal.LogonType = TaskLogonType.ServiceAccount;
                // These settings exist only from Task Scheduler 1.2 on, so an older service gets
                // the task without them.
                if (service.HighestSupportedVersion >= new System.Version(1, 2))
                {
                    definition.Principal.RunLevel = TaskRunLevel.Highest;
                    definition.Settings.DisallowStartIfOnBatteries = false;
                    definition.Settings.RunOnlyIfNetworkAvailable = false;
                    definition.Settings.StopIfGoingOnBatteries = false;
                    definition.Settings.Compatibility = TaskCompatibility.V2;
                }
                taskNeedsSave = true;
            }
            else
            {
                definition = task.Definition;
            }
            Trigger trigger = null;
            if (schedulerItem.TriggerType == TaskTriggerType.Daily)
            {
                // Runs every day at the start time.
                trigger = new DailyTrigger(1);
            }
            else if (schedulerItem.TriggerType == TaskTriggerType.Weekly)
            {
                // Runs every week on the weekday of StartDate.
                trigger = new WeeklyTrigger(DaysOfWeekToDaysOfTheWeek(schedulerItem.StartDate.DayOfWeek), 1);
            }
            else if (schedulerItem.TriggerType == TaskTriggerType.MonthlyDOW)
            {
                // Runs every month on the same weekday and week of the month as StartDate; a start
                // on the 22nd gives (22 - 1) / 7 + 1 = 4, so FourthWeek.
                trigger = new MonthlyDOWTrigger(DaysOfWeekToDaysOfTheWeek(schedulerItem.StartDate.DayOfWeek), MonthsOfTheYear.AllMonths, GetWeek(schedulerItem.StartDate));
            }
            
            if (trigger != null)
            {
                trigger.StartBoundary = schedulerItem.StartDate;
                bool exists = false;
                // The comparison item is built from the trigger itself, the same way Worker_DoWork
                // builds loaded items, so equality lines up with the list.
                SchedulerItem item = new SchedulerItem(schedulerItem.Name, trigger);
                foreach (SchedulerItem si in SchedulerItems)
                {
                    if (si.Equals(item))
                        exists=true;
                }
                if (!exists)
                {
                    definition.Triggers.Add(trigger);
                    // A new task is registered to run as SYSTEM under a service-account logon; an
                    // existing one is saved with the short overload and keeps its principal.
                    if (taskNeedsSave)
                    {
                        service.RootFolder.RegisterTaskDefinition(schedulerItem.Name, definition, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);
                    }
                    else
                    {
                        service.RootFolder.RegisterTaskDefinition(schedulerItem.Name, definition);
                    }
                }
            }
        }

        /// <summary>
        /// Maps one DayOfWeek to the matching single flag; AllDays comes back only for a value
        /// outside the seven named days.
        /// </summary>
        private DaysOfTheWeek DaysOfWeekToDaysOfTheWeek(DayOfWeek value)
        {
            DaysOfTheWeek days = DaysOfTheWeek.AllDays;
            switch(value)
            {
                case DayOfWeek.Sunday:
                    days = DaysOfTheWeek.Sunday;
                    break;
                case DayOfWeek.Monday:
                    days = DaysOfTheWeek.Monday;
                    break;
                case DayOfWeek.Tuesday:
                    days = DaysOfTheWeek.Tuesday;
                    break;
                case DayOfWeek.Wednesday:
                    days = DaysOfTheWeek.Wednesday;
                    break;
                case DayOfWeek.Thursday:
                    days = DaysOfTheWeek.Thursday;
                    break;
                case DayOfWeek.Friday:
                    days = DaysOfTheWeek.Friday;
                    break;
                case DayOfWeek.Saturday:
                    days = DaysOfTheWeek.Saturday;
                    break;
                default:
                    days= DaysOfTheWeek.AllDays;
                    break;
            }
            return days;
        }

        /// <summary>
        /// Week of the month is counted by how often the weekday has occurred, as the monthly
        /// trigger counts it: days 1 to 7 are the first week, 8 to 14 the second, and so on.
        /// Example: Tuesday the 12th is the second Tuesday and maps to SecondWeek; the 29th to the
        /// 31st map to LastWeek.
        /// </summary>
        private WhichWeek GetWeek(DateTime date)
        {
            // Day runs from 1 to 31, so week is 1 to 5 and the default case is not reached.
            int week = (date.Day - 1) / 7 + 1;
            WhichWeek w = WhichWeek.AllWeeks;
            switch (week)
            {
                case (int)MONTHLYDOW.TASK_FIRST_WEEK:
                    w = WhichWeek.FirstWeek;
                    break;
                case (int)MONTHLYDOW.TASK_SECOND_WEEK:
                    w = WhichWeek.SecondWeek;
                    break;
                case (int)MONTHLYDOW.TASK_THIRD_WEEK:
                    w = WhichWeek.ThirdWeek;
                    break;
                case (int)MONTHLYDOW.TASK_FOURTH_WEEK:
                    w = WhichWeek.FourthWeek;
                    break;
                case (int)MONTHLYDOW.TASK_LAST_WEEK:
                    w = WhichWeek.LastWeek;
                    break;
                default:
                    w = WhichWeek.AllWeeks;
                    break;
            }
            return w;
        }

        /// <summary>
        /// Returns true when at least one device in scope could get a new schedule. With all false
        /// only SelectedDevice is checked; otherwise every entry in Devices is checked. A device
        /// counts only if an Optimizer built for it reports StatusCode.OK and createSchedulerItem
        /// finds no equal item already loaded. An empty list gives false, and the first qualifying
        /// device ends the search.
        /// </summary>
        public virtual bool isValidSchedulerItem(bool all, DateTime time, DateTime date, bool daily, bool weekly, bool monthly)
        {
            bool result = false;
            List<IDevice> selectedDevices = new List<IDevice>();
            if (!all)
            {
                selectedDevices.Add(SelectedDevice);
            }
            else
            {
                selectedDevices = Devices;
            }

            foreach (IDevice device in selectedDevices)
            {
                Device mDevice = (Device)device;
                Optimizer optimizer = new Optimizer(mDevice, false);
                if (optimizer.Status.Code == StatusCode.OK)
                {
                    SchedulerItem item = createSchedulerItem(time, date, daily, weekly, monthly, device.PartitionLetter, device.SerialNumber);
                    if (item != null)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a candidate item from the form values and returns null when an equal item is
        /// already in SchedulerItems; the candidate is neither added to the list nor registered.
        /// Daily wins over weekly, and weekly over monthly; with none set, the trigger type stays
        /// as the new SchedulerItem leaves it.
        /// </summary>
        public virtual SchedulerItem createSchedulerItem(DateTime time, DateTime date, bool daily, bool weekly, bool monthly, String letter, String serial)
        {
            SchedulerItem item = new SchedulerItem();
            if (daily)
            {
                item.TriggerType = TaskTriggerType.Daily;
            }
            else if (weekly)
            {
                item.TriggerType = TaskTriggerType.Weekly;
            }
            else if (monthly)
            {
                item.TriggerType = TaskTriggerType.MonthlyDOW;
            }
            // For letter D and serial X9 the name ends in "_D_X9", so each drive and serial pair
            // maps to one task.
            item.Name = "Intel_" + letter + "_" + serial;
            item.Letter = letter;
            item.SerialNumber = serial;
            // Takes the calendar day from date and the clock time from time, so separate date and
            // time inputs combine into one start.
            DateTime dt = date.Date + time.TimeOfDay;
            // Formatted with the current culture's short time pattern.
            item.Time = dt.ToString("t");
            item.StartDate = dt;
            // Days and Weeks follow the combined start, so they agree with the trigger that
            // schedule builds from StartDate.
            item.Days = DaysOfWeekToDaysOfTheWeek(dt.DayOfWeek);
            item.Weeks = GetWeek(dt);

            bool exists = false;
            foreach (SchedulerItem si in SchedulerItems)
            {
                if (si.Equals(item))
                {
                    exists = true;
                    break;
                }
            }
            if (exists)
            {
                item = null;
            }
            return item;
        }

        /// <summary>
        /// When the task has a single trigger, the whole task is deleted without comparing that
        /// trigger to the item. Otherwise only the first trigger equal to the item is removed and
        /// the task re-registered to run as SYSTEM, as schedule registers it. If none matches,
        /// nothing changes.
        /// </summary>
        public virtual void removeTask(SchedulerItem schedulerItem)
        {
            TaskService service = new TaskService();
            Task task = null;

            if ((task = service.FindTask(schedulerItem.Name, false)) != null)
            {
                if(task.Definition.Triggers.Count == 1)
                {
                    service.RootFolder.DeleteTask(task.Name);
                }
                else
                {
                    Trigger trigger = null;
                    foreach(Trigger t in task.Definition.Triggers)
                    {
                        // Each trigger is turned into an item the same way the load does, so an
                        // item taken from SchedulerItems can match it.
                        if(new SchedulerItem(task, t).Equals(schedulerItem))
                        {
                            trigger = t;
                            break;
                        }
                    }
                    if(trigger != null)
                    {
                        task.Definition.Triggers.Remove(trigger);
                        if (task.Definition.Triggers.Count == 0)
                        {
                            service.RootFolder.DeleteTask(task.Name);
                        }
                        else
                        {
                            service.RootFolder.RegisterTaskDefinition(task.Name, task.Definition, TaskCreation.Update, "SYSTEM", null, TaskLogonType.ServiceAccount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the next run of the selected device's schedule through NextScheduledItemEvent.
        /// An empty string is sent when no device is selected, when both the Intel and
        /// IntelRAIDArray flags are false, when trim is not supported, or when any step throws. "No
        /// Schedule" is sent when no loaded item matches.
        /// </summary>
        public void GetNextOptimizer()
        {
            if (SelectedDevice != null)
            {
                try
                {
                    if (!SelectedDevice.Intel && !SelectedDevice.IntelRAIDArray)
                    {
                        NextScheduledItemEvent("");
                        return;
                    }
                    if (!SelectedDevice.TrimSupported)
                    {
                        NextScheduledItemEvent("");
                        return;
                    }
                    foreach (SchedulerItem item in SchedulerItems)
                    {
                        // Only the first item with the same serial and drive letter is reported,
                        // so with several triggers the one loaded first wins, following task and
                        // trigger order from the load.
                        if (SelectedDevice.SerialNumber==item.SerialNumber && SelectedDevice.PartitionLetter==item.Letter)
                        {
                            NextScheduledItemEvent(item.NextRun);
                            return;
                        }
                    }
                    NextScheduledItemEvent("No Schedule");
                }
                catch (Exception)
                {
                    NextScheduledItemEvent("");
                }
            }
            else
            {
                NextScheduledItemEvent("");
            }
        }
    }
}
