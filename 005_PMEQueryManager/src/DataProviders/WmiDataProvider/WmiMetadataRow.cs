/*
 * Holds one WMI update entry, whose public properties act as field sources for
 * DataProvidersManager.MapFields. The properties with private setters are not assigned anywhere in
 * the class. So every row reports fixed values: installed, product Windows, vendor Microsoft, and
 * empty strings for the bulletin, severity, Guid and file URL.
 */
using System;

namespace PME.QueryManager.DataProviders.WmiDataProvider
{
    internal class WmiMetadataRow
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string CsName { get; set; }
        public string FixComments { get; set; }
        public string Kb { get; set; }
        public string InstalledBy { get; set; }
        public DateTime? InstalledOn { get; set; }
        public string ServicePackInEffect { get; set; }

        public Guid UpdateCategoryGuid { get; set; }

        public bool IsDeployable { get; private set; }
        public bool IsUninstallable { get; private set; }
        public bool IsInstalled { get; private set; } = true;

        public string Product { get; private set; } = "Windows";
        public string Vendor { get; private set; } = "Microsoft";

        public string BulletinId { get; private set; } = string.Empty;
        public string Severity { get; private set; } = string.Empty;
        public string Guid { get; private set; } = string.Empty;

        public string FileUrl { get; private set; } = string.Empty;

        /// <summary>
        /// Picks the first non-empty value among Name, Kb and Caption, or returns "" when all three
        /// are empty. For example, an empty Name with Kb "KB123" gives "KB123".
        /// </summary>
        public String Title
        {
            get
            {
                if (string.IsNullOrEmpty(Name))
                {
                    if (string.IsNullOrEmpty(Kb))
                    {
                        if (string.IsNullOrEmpty(Caption)) 
                            return string.Empty;

                        return Caption;
                    }
                    return Kb;
                }
                else
                {
                    return Name;
                }
            }
        }
    }
}
