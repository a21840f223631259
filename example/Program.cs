/*
 * Drives the library from the command line. A collection runs on a worker, and its Stopped event
 * releases the main thread; each scheduler load is then awaited through its SchedulerItems
 * notification. Each argument triple is checked, scheduled when valid and followed by a reload.
 * The loaded triggers are then printed, the first is removed and the rest are printed again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Interfaces;
using ManagedLibrary;
using ManagedTDK;

namespace Example
{
    /// <summary>
    /// Uses the library as its caller would: collects the system details, then schedules,
    /// lists and removes one drive's optimizations.
    /// </summary>
    class Program
    {
        static int Main(String[] args)
        {
            // Two drive arguments plus whole triples: 5 arguments give one schedule and 8 give
            // two, while 6 or 7 fail the remainder test.
            if (args.Length < 5 || (args.Length - 2) % 3 != 0)
            {
                Console.WriteLine("usage: Example.exe <letter> <serial> (daily|weekly|monthly <yyyy-MM-dd> <HH:mm>)...");
                return 1;
            }

            SystemInformation information = new SystemInformation(true);
            ManualResetEvent stopped = new ManualResetEvent(false);
            // The handler is added before execute so an early end is not missed, and the
            // manual-reset event stays set, so the wait below returns even if Stopped has already
            // fired.
            information.Stopped += sender => stopped.Set();
            information.execute();
            stopped.WaitOne();
            foreach (SystemInformationItem item in information.SystemInformationItems)
            {
                Console.WriteLine("{0,-10} {1,-9} {2}", item.Field, item.SubField, item.Value);
            }
            Console.WriteLine("portable: " + SystemInformation.IsPortable());

            // Intel and trim-capable, so the Optimizer reports OK for this drive.
            Device device = new Device(args[0], args[1], true, false, true);
            Scheduler scheduler = new Scheduler();
            String nextRun = "";
            // Each load is matched by one WaitOne: the auto-reset event lets each Set release
            // exactly one wait, and a Set that comes before its wait is kept until that wait.
            AutoResetEvent loaded = new AutoResetEvent(false);
            scheduler.NextScheduledItemEvent += next => nextRun = next;
            scheduler.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SchedulerItems")
                    loaded.Set();
            };
            scheduler.Devices = new List<IDevice> { device };
            loaded.WaitOne();
            scheduler.SelectedDevice = device;
            loaded.WaitOne();

            for (int i = 2; i < args.Length; i += 3)
            {
                DateTime date = DateTime.ParseExact(args[i + 1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime time = DateTime.ParseExact(args[i + 2], "HH:mm", CultureInfo.InvariantCulture);
                bool daily = args[i] == "daily", weekly = args[i] == "weekly", monthly = args[i] == "monthly";
                String schedule = args[i] + " " + args[i + 1] + " " + args[i + 2];
                if (scheduler.isValidSchedulerItem(false, time, date, daily, weekly, monthly))
                {
                    scheduler.schedule(scheduler.createSchedulerItem(time, date, daily, weekly, monthly, device.PartitionLetter, device.SerialNumber), Assembly.GetEntryAssembly().Location);
                    Console.WriteLine("scheduled: " + schedule);
                }
                else
                {
                    Console.WriteLine("not valid: " + schedule);
                }
                // Both duplicate checks use SchedulerItems as last loaded.
                scheduler.updateSchedulerItems();
                // Without this wait the next triple could be checked before the reload ends,
                // against a list that still lacks the trigger just scheduled.
                loaded.WaitOne();
            }
            Print(scheduler, nextRun);

            // Removing takes off a single trigger; the tests expect the task itself to go only
            // with its last trigger.
            if (scheduler.SchedulerItems.Count > 0)
            {
                scheduler.removeTask(scheduler.SchedulerItems[0]);
                scheduler.updateSchedulerItems();
                loaded.WaitOne();
                Console.WriteLine("after removing the first:");
                Print(scheduler, nextRun);
            }
            return 0;
        }

        static void Print(Scheduler scheduler, String nextRun)
        {
            foreach (SchedulerItem item in scheduler.SchedulerItems)
            {
                Console.WriteLine("{0} {1,-10} {2} days={3} weeks={4} next={5}", item.Name, item.TriggerType, item.Time, item.Days, item.Weeks, item.NextRun);
            }
            Console.WriteLine("next run: " + nextRun);
        }
    }
}
