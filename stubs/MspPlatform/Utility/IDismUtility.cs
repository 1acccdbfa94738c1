// Replacement of the maker's DISM contract (MspPlatform.Contracts.Common.Utility.IDismUtility and
// DismPackage): the members the project calls.
using System.Collections.Generic;

namespace MspPlatform.Contracts.Common.Utility
{
    /// <summary>
    /// One package DISM lists as installed.
    /// </summary>
    public class DismPackage
    {
        public string PackageIdentity { get; set; }

        /// <summary>
        /// Empty until FillPackageInfo reads it.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Asks DISM about the installed packages.
    /// </summary>
    public interface IDismUtility
    {
        IEnumerable<DismPackage> GetPackages();

        void FillPackageInfo(DismPackage package);
    }
}
