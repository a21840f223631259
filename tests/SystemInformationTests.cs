/*
 * Tests the system information collection against WMI text in a temporary file and registry keys
 * in a fresh location. A run without a worker is awaited through a task. A worker run is held back
 * by a Hold that owns the process-wide semaphore, so calls made while it waits can be checked
 * before its release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Interfaces;
using ManagedLibrary;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SystemInformationTests
    {
        /// <summary>
        /// Takes the collection hold, so that a worker's run waits until it is released.
        /// </summary>
        private class Hold : ISystemInformation
        {
            public override void execute()
            {
                block.WaitOne();
            }

            public void Release()
            {
                block.Release();
            }
        }

        private static void Wmi(String data)
        {
            // The WMI searcher reads the file named by WMI_DATA at each query, so setting it here
            // changes what the next collection sees.
            String path = Path.GetTempFileName();
            File.WriteAllText(path, data);
            Environment.SetEnvironmentVariable("WMI_DATA", path);
        }

        [Fact]
        public void ExecuteCollectsWithAndWithoutWorker()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // The controller's DeviceID names this key, whose Driver value leads to the class key
            // below. The expected DRIVERVER item comes through that chain, and only after the
            // controller that has the DeviceID.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Enum\PCI\VEN_8086\3&11");
            key.SetValue("Driver", @"{4d36e96a}\0001");
            key.Close();
            key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Control\Class\{4d36e96a}\0001");
            key.SetValue("DriverVersion", "10.1.2.3");
            key.Close();
            // The second processor's empty name gives no CPU item, and the operating system name
            // keeps only its text before the first '|'.
            Wmi("[Win32_OperatingSystem]\nName=Windows 10 Pro|C:\\WINDOWS|\\Device\\Harddisk0\nVersion=10.0.19045\nServicePackMajorVersion=0\n" +
                "[Win32_ComputerSystem]\nManufacturer=Acme\nModel=Box 1\n[Win32_Processor]\nName=Core i7\n[Win32_Processor]\nName=\n" +
                "[Win32_IDEController]\nDescription=Standard SATA AHCI\nDeviceID=PCI\\VEN_8086\\3&11\n[Win32_SCSIController]\nDescription=RAID\n");
            String[] expected = { "OS/NAME=Windows 10 Pro", "/VER=10.0.19045", "/SP=0", "COMPUTER/MANU=Acme", "/MOD=Box 1", "CPU/=Core i7",
                "CONTROLLER/NAME=Standard SATA AHCI", "/DRIVERVER=10.1.2.3", "CONTROLLER/NAME=RAID" };

            SystemInformation direct = new SystemInformation(false);
            // Two runs still give a single expected set, so a run replaces the items rather than
            // adding to them; each run is bounded by ten seconds.
            for (int run = 0; run < 2; run++)
            {
                Assert.True(System.Threading.Tasks.Task.Run(() => direct.execute()).Wait(10000), "collection did not end");
            }
            Assert.Equal(expected, direct.SystemInformationItems.Select(i => i.Field + "/" + i.SubField + "=" + i.Value).ToArray());

            SystemInformation worked = new SystemInformation(true);
            String events = "";
            ManualResetEvent stopped = new ManualResetEvent(false);
            worked.Started += sender => events += "Started ";
            worked.Stopped += sender => { events += "Stopped"; stopped.Set(); };
            Hold hold = new Hold();
            hold.execute();
            // Returns while its worker waits on the hold. The second execute, made while the first
            // is still running, raises no second Started or Stopped.
            worked.execute();
            List<SystemInformationItem> items = worked.SystemInformationItems;
            worked.execute();
            hold.Release();
            Assert.True(stopped.WaitOne(10000), "collection did not stop");
            Assert.Equal("Started Stopped", events);
            Assert.True(worked.IsComplete);
            Assert.False(worked.IsRunning);
            // The list read before the release is the one that ends up filled, so the worker fills
            // the list it exposed at its start.
            Assert.Same(items, worked.SystemInformationItems);
            Assert.Equal(expected.Length, items.Count);
        }

        [Theory]
        [InlineData("[Win32_Battery]\nName=Li-ion\n", true)]
        [InlineData("[Win32_ComputerSystem]\nPCSystemType=2\n", true)]
        [InlineData("[Win32_ComputerSystem]\nPCSystemType=1\n[Win32_SystemEnclosure]\nChassisTypes={3,10}\n", true)]
        [InlineData("[Win32_ComputerSystem]\nPCSystemType=1\n[Win32_SystemEnclosure]\nChassisTypes={3}\n", false)]
        public void IsPortableFromBatteryTypeOrChassis(String data, bool portable)
        {
            Wmi(data);
            Assert.Equal(portable, SystemInformation.IsPortable());
        }
    }
}
