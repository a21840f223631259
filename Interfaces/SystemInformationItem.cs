using System;

namespace Interfaces
{
    /// <summary>
    /// One collected detail; Field is empty on the items that follow the first of a group.
    /// </summary>
    public class SystemInformationItem
    {
        public String Field { get; set; }
        public String SubField { get; set; }
        public String Value { get; set; }
    }
}
