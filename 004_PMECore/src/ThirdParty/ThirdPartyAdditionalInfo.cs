/*
 * Plain data holder for an installed item's identifier, name, normalized version and install date,
 * with no behavior of its own.
 */
using System;
using MspPlatform.Contracts.Common;

namespace PME.Core.ThirdParty
{
    public class ThirdPartyAdditionalInfo
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public NormalizedVersion Version { get; set; }
        public DateTime InstalledDate { get; set; }
    }
}
