// Stand-in for the drive toolkit (namespace ManagedTDK), which talks to real drives: a Device
// holds what its creator gives it, and an Optimizer only checks that the drive can be optimized.
using System;
using Interfaces;

namespace ManagedTDK
{
    public class Device : IDevice
    {
        public Device(String partitionLetter, String serialNumber, bool intel, bool intelRAIDArray, bool trimSupported)
        {
            PartitionLetter = partitionLetter;
            SerialNumber = serialNumber;
            Intel = intel;
            IntelRAIDArray = intelRAIDArray;
            TrimSupported = trimSupported;
        }

        public String PartitionLetter { get; }
        public String SerialNumber { get; }
        public bool Intel { get; }
        public bool IntelRAIDArray { get; }
        public bool TrimSupported { get; }
    }

    public enum StatusCode { OK, NotSupported }

    public class Status
    {
        public StatusCode Code { get; internal set; }
    }

    public class Optimizer
    {
        /// <summary>
        /// OK only for an Intel drive or Intel RAID array that supports trim.
        /// </summary>
        public Optimizer(Device device, bool createBackgroundWorker)
        {
            Status = new Status();
            Status.Code = (device.Intel || device.IntelRAIDArray) && device.TrimSupported ? StatusCode.OK : StatusCode.NotSupported;
        }

        public Status Status { get; }
    }
}
