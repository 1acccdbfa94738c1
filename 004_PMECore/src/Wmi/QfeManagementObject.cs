/*
 * Holds one installed Windows update as read from WMI: the raw string properties, plus Kb and
 * InstalledOn, which QfeSearcher derives from HotFixId and InstalledOnStr.
 */
using System;

namespace PME.Core.Wmi
{
    public class QfeManagementObject
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }

        public string CsName { get; set; }
        public string FixComments { get; set; }
        public string HotFixId { get; set; }
        public string InstalledBy { get; set; }
        public string InstalledOnStr { get; set; }
        public string ServicePackInEffect { get; set; }
        public string Kb { get; set; }
        public DateTime? InstalledOn { get; set; }
    }
}
