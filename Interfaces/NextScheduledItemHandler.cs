using System;

namespace Interfaces
{
    /// <summary>
    /// Reports the selected drive's next scheduled run as text; "" and "No Schedule" mean none.
    /// </summary>
    public delegate void NextScheduledItemHandler(String nextRun);
}
