using System;

namespace Interfaces
{
    /// <summary>
    /// A drive as the scheduler sees it: where it is mounted, which it is and what it supports.
    /// </summary>
    public interface IDevice
    {
        String PartitionLetter { get; }
        String SerialNumber { get; }
        bool Intel { get; }
        bool IntelRAIDArray { get; }
        bool TrimSupported { get; }
    }
}
