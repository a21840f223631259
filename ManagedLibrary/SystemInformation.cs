/*
 * Gathers operating system, computer, processor and storage-controller details from WMI and the
 * registry into SystemInformationItems as field and subfield pairs. With a BackgroundWorker,
 * collection runs off the calling thread, and the run flags and the start and stop notifications
 * mark its progress. Without one, execute collects on the caller's thread. Either way the
 * collecting code holds block from the start of Worker_DoWork until the matching release. The
 * static IsPortable separately answers whether the machine looks portable, using battery and
 * chassis queries.
 */
using System;
using System.Management;
using System.Collections.Generic;
using Interfaces;
using System.ComponentModel;
using Microsoft.Win32;

namespace ManagedLibrary
{
    public class SystemInformation : ISystemInformation
    {
        private BackgroundWorker worker;

        /// <summary>
        /// With createBackgroundWorker false no worker exists, and execute collects synchronously
        /// without touching IsRunning, IsComplete or the start and stop notifications.
        /// </summary>
        public SystemInformation(bool createBackgroundWorker)
        {
            IsCanceled = false;
            IsComplete = false;
            IsRunning = false;
            worker = null;
            if (createBackgroundWorker)
            {
                worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
            }
        }

        /// <summary>
        /// Releases the hold taken at the start of the work. BackgroundWorker raises this handler
        /// even when the work threw, so the release still happens; the run is then not complete.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsRunning = false;
            IsComplete = e.Error == null;
            block.Release();
            OnStopped();
        }

        /// <summary>
        /// The order of the four calls sets the order of the items in the list. WaitOne waits until
        /// block can be taken.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            block.WaitOne();
            GetOperatingSystem();
            GetComputerSystem();
            GetCPU();
            GetDriverVersions();
        }

        public override void execute()
        {
            // A call made while the worker is collecting starts no run, so that run keeps its list.
            if (worker == null || !worker.IsBusy)
                SystemInformationItems = new List<SystemInformationItem>();

            if (worker != null)
            {
                if (!worker.IsBusy)
                {
                    // Flags are set and listeners told before the worker starts, so the completion
                    // handler always follows them.
                    IsRunning = true;
                    IsComplete = false;
                    OnStarted();
                    worker.RunWorkerAsync();
                }
            }
            else
            {
                // The sender and event arguments are not used, so null is passed. The hold taken
                // there is given back here, as the completion handler does for the worker.
                try
                {
                    Worker_DoWork(null, null);
                }
                finally
                {
                    block.Release();
                }
            }
        }

        /// <summary>
        /// Only the first item of the OS group sets Field; the VER and SP items set only SubField
        /// and follow it in the list.
        /// </summary>
        private void GetOperatingSystem()
        {
            ManagementObjectSearcher wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject data in wmiData.Get())
            {
                String os = GetPropertyValue(data.Properties, "Name");
                String osVer = GetPropertyValue(data.Properties, "Version");
                String osSP = GetPropertyValue(data.Properties, "ServicePackMajorVersion");
                // GetPropertyValue returns an empty string for a missing or null property, so
                // these tests skip values WMI did not supply.
                if (os != "")
                {
                    SystemInformationItem item = new SystemInformationItem();
                    item.Field = "OS";
                    item.SubField = "NAME";
                    // Only the text before the first '|' is kept.
                    item.Value = os.Substring(0, os.IndexOf('|'));
                    SystemInformationItems.Add(item);
                }
                if (osVer != "")
                {
                    SystemInformationItem item = new SystemInformationItem();
                    item.SubField = "VER";
                    item.Value = osVer;
                    SystemInformationItems.Add(item);
                }
                if (osSP != "")
                {
                    SystemInformationItem item = new SystemInformationItem();
                    item.SubField = "SP";
                    item.Value = osSP;
                    SystemInformationItems.Add(item);
                }
            }
        }

        /// <summary>
        /// For each computer-system instance, adds a MANU item carrying the COMPUTER field, then a
        /// MOD item with only SubField.
        /// </summary>
        private void GetComputerSystem()
        {
            ManagementObjectSearcher wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            foreach (ManagementObject data in wmiData.Get())
            {
                String vendor = GetPropertyValue(data.Properties, "Manufacturer");
                String model = GetPropertyValue(data.Properties, "Model");
                if (vendor != "")
                {
                    SystemInformationItem item = new SystemInformationItem();
                    item.Field = "COMPUTER";
                    item.SubField = "MANU";
                    item.Value = vendor;
                    SystemInformationItems.Add(item);
                }
                if (model != "")
                {
                    SystemInformationItem item = new SystemInformationItem();
                    item.SubField = "MOD";
                    item.Value = model;
                    SystemInformationItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Adds one CPU item per processor instance, with no SubField, so two processor instances
        /// yield two items.
        /// </summary>
        private void GetCPU()
        {
            ManagementObjectSearcher wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            foreach (ManagementObject data in wmiData.Get())
            {
                String cpu = GetPropertyValue(data.Properties, "Name");
                if (cpu != "")
                {
                    SystemInformationItem item = new SystemInformationItem();
                    item.Field = "CPU";
                    item.Value = cpu;
                    SystemInformationItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Covers controllers from both the IDE and SCSI WMI classes. Each controller with a
        /// description gets a NAME item, followed by a DRIVERVER item when it has a device ID.
        /// </summary>
        private void GetDriverVersions()
        {
            List<String> objects = new List<String>();
            objects.Add("Win32_IDEController");
            objects.Add("Win32_SCSIController");
            foreach (String o in objects)
            {
                ManagementObjectSearcher wmiData = new ManagementObjectSearcher("SELECT * FROM " + o);
                foreach (ManagementObject data in wmiData.Get())
                {
                    String pdoName = GetPropertyValue(data.Properties, "DeviceID");
                    String name = GetPropertyValue(data.Properties, "Description");
                    if (name != "")
                    {
                        SystemInformationItem item = new SystemInformationItem();
                        item.Field = "CONTROLLER";
                        item.SubField = "NAME";
                        item.Value = name;
                        SystemInformationItems.Add(item);

                        if (pdoName != "")
                        {
                            // The device's Enum key holds a Driver value that names its subkey
                            // under Control\Class, where DriverVersion is read.
                            String keyName = "System\\CurrentControlSet\\Enum\\" + pdoName;
                            RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyName);
                            Object driverKey = rk.GetValue("Driver");
                            // Each key is closed right after its one read, before the next is
                            // opened.
                            rk.Close();
                            keyName = "System\\CurrentControlSet\\Control\\Class\\" + driverKey.ToString();
                            RegistryKey rk2 = Registry.LocalMachine.OpenSubKey(keyName);
                            Object driverVer = rk2.GetValue("DriverVersion");
                            rk2.Close();

                            item = new SystemInformationItem();
                            item.SubField = "DRIVERVER";
                            item.Value = driverVer.ToString();
                            SystemInformationItems.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches the property name ignoring case and takes the first entry with a value; a
        /// missing or null property gives an empty string.
        /// </summary>
        private String GetPropertyValue(PropertyDataCollection data, String propertyName)
        {
            String value = "";
            foreach (PropertyData entry in data)
            {
                if (entry.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase) && entry.Value != null)
                {
                    value = entry.Value.ToString();
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Tries four checks in turn and stops at the first positive: portable battery, battery, a
        /// computer-system query filtered on PCSystemType, and enclosure chassis types. A failed
        /// query in any of the first three counts as no match. The enclosure query has no catch, so
        /// its exceptions reach the caller.
        /// </summary>
        public static bool IsPortable()
        {
            bool result = false;

            //check win32_portablebattery
            ManagementObjectSearcher wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_PortableBattery");
            try
            {
                if (wmiData.Get().Count != 0)
                {
                    result = true;
                }
            }
            catch (Exception) { }

            if (!result)
            {
                //check win32_battery
                wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_Battery");
                try
                {
                    if (wmiData.Get().Count != 0)
                    {
                        result = true;
                    }
                }
                catch (Exception) { }
            }

            if (!result)
            {
                wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem WHERE PCSystemType = 2");
                try
                {
                    if (wmiData.Get().Count != 0)
                    {
                        result = true;
                    }
                }
                catch (Exception) { }
            }

            //check chassis types for portable, laptop, notebook and sub notebook
            if (!result)
            {
                wmiData = new ManagementObjectSearcher("SELECT * FROM Win32_SystemEnclosure");
                foreach (ManagementObject data in wmiData.Get())
                {
                    foreach (PropertyData p in data.Properties)
                    {
                        // ChassisTypes is an array and each entry is compared as text; the break
                        // leaves only this array, but result stays true.
                        if (p.Value != null && p.Name == "ChassisTypes" && p.IsArray)
                        {
                            foreach (Object o in p.Value as System.Array)
                            {
                                String chassisType = o.ToString();
                                if (chassisType == "8" || chassisType == "9" || chassisType == "10" || chassisType == "14")
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
