/*
 * Tests the scheduler against a task store shared by the whole process, so each test gives its
 * drives their own serial and reads back only that serial's items. Every scheduler load ends in a
 * SchedulerItems notification, which the constructor turns into a signal. Load starts one load and
 * waits for it, failing after ten seconds instead of hanging. Tasks are scheduled and reloaded,
 * then checked through the loaded items, the validity checks, the next-run text or the store
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Interfaces;
using ManagedLibrary;
using ManagedTDK;
using Microsoft.Win32.TaskScheduler;
using Xunit;

// The task store, WMI_DATA, MONO_REGISTRY_PATH and the collection hold are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// The second Wednesday of March 2027 (days 8-14), so monthly items made from it carry
        /// SecondWeek.
        /// </summary>
        private static readonly DateTime Wednesday = new DateTime(2027, 3, 10);
        /// <summary>
        /// Only its time of day is used: createSchedulerItem puts 10:30 on the given date, giving
        /// 2027-03-10 10:30 for Wednesday.
        /// </summary>
        private static readonly DateTime Time = new DateTime(1, 1, 1, 10, 30, 0);

        private Scheduler scheduler = new Scheduler();
        private String nextRun;
        private AutoResetEvent loaded = new AutoResetEvent(false);

        public SchedulerTests()
        {
            scheduler.NextScheduledItemEvent += next => nextRun = next;
            scheduler.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SchedulerItems")
                    loaded.Set();
            };
        }

        private void Load(Action start)
        {
            start();
            Assert.True(loaded.WaitOne(10000), "load did not end");
        }

        /// <summary>
        /// Two loads, one for the device list and one for the selection; the first device is the
        /// one selected and returned.
        /// </summary>
        private Device Select(params Device[] devices)
        {
            Load(() => scheduler.Devices = new List<IDevice>(devices));
            Load(() => scheduler.SelectedDevice = devices[0]);
            return devices[0];
        }

        private void Schedule(Device device, DateTime date, bool daily, bool weekly, bool monthly)
        {
            scheduler.schedule(scheduler.createSchedulerItem(Time, date, daily, weekly, monthly, device.PartitionLetter, device.SerialNumber), "optimize.exe");
        }

        private List<SchedulerItem> ItemsOf(Device device)
        {
            return scheduler.SchedulerItems.Where(i => i.SerialNumber == device.SerialNumber).ToList();
        }

        [Fact]
        public void LoadFillsItemsAndReportsNextRun()
        {
            Device device = Select(new Device("L", "LOAD_1", true, false, true));
            // The task is made after the selection, so the selection's load found no schedule.
            // Selecting again loads the new task, whose trigger starts tomorrow at 10:30 and so
            // runs after now.
            Schedule(device, DateTime.Today.AddDays(1), true, false, false);
            Assert.Equal("No Schedule", nextRun);
            Load(() => scheduler.SelectedDevice = device);

            SchedulerItem item = ItemsOf(device).Single();
            // LOAD_1 holds an underscore, yet the name splits into at most three parts, so the
            // serial stays whole and the letter is L.
            Assert.Equal("Intel_L_LOAD_1", item.Name);
            Assert.Equal("L", item.Letter);
            Assert.Equal(TaskTriggerType.Daily, item.TriggerType);
            Assert.Equal(Time.ToString("t"), item.Time);
            Assert.True(DateTime.Parse(nextRun) > DateTime.Now, nextRun);
        }

        [Fact]
        public void CreateNamesTheItemAndRefusesALoadedOne()
        {
            Device device = Select(new Device("C", "ABC123", true, false, true));
            SchedulerItem item = scheduler.createSchedulerItem(Time, Wednesday, true, false, false, "C", "ABC123");
            Assert.Equal("Intel_C_ABC123", item.Name);
            Assert.Equal(new DateTime(2027, 3, 10, 10, 30, 0), item.StartDate);

            scheduler.schedule(item, "optimize.exe");
            Load(scheduler.updateSchedulerItems);
            // The same daily time on the same task is already loaded, so creation is expected to
            // return null.
            Assert.Null(scheduler.createSchedulerItem(Time, Wednesday, true, false, false, "C", "ABC123"));

            // A reload publishes the list once it is filled, so a check made meanwhile still finds
            // the last trigger.
            for (int minute = 1; minute <= 20; minute++)
                scheduler.schedule(scheduler.createSchedulerItem(Time.AddMinutes(minute), Wednesday, true, false, false, "C", "ABC123"), "optimize.exe");
            // Loads all 21 triggers, the last of them at 10:50.
            Load(scheduler.updateSchedulerItems);
            for (int load = 0; load < 20; load++)
            {
                scheduler.updateSchedulerItems();
                // Polls without blocking, creating the 10:50 item on each pass until this reload
                // signals. WaitOne(0) takes that signal, so the next reload starts unsignalled.
                for (DateTime end = DateTime.Now.AddSeconds(10); !loaded.WaitOne(0) && DateTime.Now < end; )
                    Assert.Null(scheduler.createSchedulerItem(Time.AddMinutes(20), Wednesday, true, false, false, "C", "ABC123"));
            }
        }

        [Fact]
        public void ValidOnlyForSupportedDrivesWithoutThatSchedule()
        {
            Device plain = new Device("P", "VALID_PLAIN", false, false, true);
            Device device = Select(new Device("V", "VALID_1", true, false, true), plain);
            // Nothing is scheduled yet, so a weekly item on a supported drive is valid.
            Assert.True(scheduler.isValidSchedulerItem(false, Time, Wednesday, false, true, false));

            Schedule(device, Wednesday, false, true, false);
            Load(scheduler.updateSchedulerItems);
            Assert.False(scheduler.isValidSchedulerItem(false, Time, Wednesday, false, true, false));
            // Only the weekly trigger exists, so a daily one at the same time is still valid.
            Assert.True(scheduler.isValidSchedulerItem(false, Time, Wednesday, true, false, false));

            Load(() => scheduler.SelectedDevice = plain);
            // This drive is neither Intel nor RAID, so the check refuses it with false, while true
            // lets it pass.
            Assert.False(scheduler.isValidSchedulerItem(false, Time, Wednesday, true, false, false));
            Assert.True(scheduler.isValidSchedulerItem(true, Time, Wednesday, true, false, false));
        }

        [Fact]
        public void ScheduleAddsEachTypeAsATriggerOnTheDrivesTask()
        {
            Device device = Select(new Device("S", "SCHED_1", true, false, true));
            SchedulerItem daily = scheduler.createSchedulerItem(Time, Wednesday, true, false, false, "S", "SCHED_1");
            scheduler.schedule(daily, "optimize.exe");
            Schedule(device, Wednesday, false, true, false);
            Schedule(device, Wednesday, false, false, true);
            Schedule(device, new DateTime(2027, 1, 12), false, false, true);
            Load(scheduler.updateSchedulerItems);
            // Scheduling the loaded daily item again adds no fifth trigger, as the four-item list
            // below shows.
            scheduler.schedule(daily, "optimize.exe");
            Load(scheduler.updateSchedulerItems);

            List<SchedulerItem> items = ItemsOf(device);
            Assert.Equal(new[] { TaskTriggerType.Daily, TaskTriggerType.Weekly, TaskTriggerType.MonthlyDOW, TaskTriggerType.MonthlyDOW }, items.Select(i => i.TriggerType).ToArray());
            Assert.Equal(DaysOfTheWeek.Wednesday, items[1].Days);
            Assert.Equal(DaysOfTheWeek.Wednesday, items[2].Days);
            Assert.Equal(WhichWeek.SecondWeek, items[2].Weeks);
            // The 12th of January 2027 is its second Tuesday, though in its third calendar week.
            Assert.Equal(WhichWeek.SecondWeek, items[3].Weeks);
            Assert.All(items, i => Assert.Equal("Intel_S_SCHED_1", i.Name));
        }

        [Fact]
        public void RemoveTakesOneTriggerThenTheTask()
        {
            Device device = Select(new Device("R", "REMOVE_1", true, false, true));
            Schedule(device, Wednesday, true, false, false);
            Schedule(device, Wednesday, false, true, false);
            Load(scheduler.updateSchedulerItems);

            scheduler.removeTask(ItemsOf(device)[1]);
            Load(scheduler.updateSchedulerItems);
            Assert.Equal(TaskTriggerType.Daily, ItemsOf(device).Single().TriggerType);
            // Removing one trigger rewrites the task, and the rewritten task is expected to run as
            // a service account.
            Assert.Equal(TaskLogonType.ServiceAccount, new TaskService().FindTask("Intel_R_REMOVE_1", false).Definition.Principal.LogonType);

            scheduler.removeTask(ItemsOf(device)[0]);
            // No reload is needed because FindTask reads the store directly; removing the last
            // trigger deletes the whole task.
            Assert.Null(new TaskService().FindTask("Intel_R_REMOVE_1", false));
        }

        [Theory]
        [InlineData(false, true, false, true, "")]
        [InlineData(true, false, false, true, "")]
        [InlineData(true, true, false, false, "")]
        [InlineData(true, true, false, true, "No Schedule")]
        [InlineData(true, false, true, true, "No Schedule")]
        public void NextRunAnswersForUnsupportedOrUnscheduledDrives(bool selected, bool intel, bool raid, bool trim, String expected)
        {
            // bool.ToString gives True or False, so each case gets its own serial, such as
            // NEXT_TrueFalseTrue, and finds no task left by another case.
            Device device = new Device("N", "NEXT_" + intel + raid + trim, intel, raid, trim);
            Load(() => scheduler.Devices = new List<IDevice> { device });
            Load(() => scheduler.SelectedDevice = selected ? device : null);
            // The text is empty when no drive is selected, or when the drive lacks trim or is
            // neither Intel nor RAID; a supported drive without a task gives No Schedule.
            Assert.Equal(expected, nextRun);
        }
    }
}
