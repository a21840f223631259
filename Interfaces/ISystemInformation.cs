using System.Collections.Generic;
using System.Threading;

namespace Interfaces
{
    /// <summary>
    /// Base of a system information collection. One collection runs at a time in the process:
    /// each takes block at its start and gives it back at its end, possibly on another thread.
    /// </summary>
    public abstract class ISystemInformation
    {
        protected static Semaphore block = new Semaphore(1, 1);

        public event StartedHandler Started;
        public event StoppedHandler Stopped;

        public bool IsCanceled { get; protected set; }
        public bool IsComplete { get; protected set; }
        public bool IsRunning { get; protected set; }
        public List<SystemInformationItem> SystemInformationItems { get; protected set; }

        public abstract void execute();

        protected void OnStarted()
        {
            if (Started != null)
            {
                Started(this);
            }
        }

        protected void OnStopped()
        {
            if (Stopped != null)
            {
                Stopped(this);
            }
        }
    }
}
