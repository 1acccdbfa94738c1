/*
 * Immutable entry in the WSUS product table: the OS version, architecture and server flag it
 * matches, its product GUID and display name, its parent metadata, and an optional release ID
 * threshold. Properties are set only through the constructor.
 */
using System;
using MspPlatform.Contracts.Common;
using PME.Contracts.QueryManager;

namespace PME.Core.WsusProductsLookup
{
    public class WsusProduct
    {
        public WsusProduct(NormalizedVersion osVersion, OSArchitecture architecture, bool isServerVersion, Guid productGuid, string description,
            ProductMetadata parent, WindowsReleaseId releaseIdLimit)
        {
            OsVersion = osVersion;
            Architecture = architecture;
            IsServerVersion = isServerVersion;
            ProductGuid = productGuid;
            Description = description;
            Parent = parent;
            ReleaseIdLimit = releaseIdLimit;
        }

        public OSArchitecture Architecture { get; private set; }

        public NormalizedVersion OsVersion { get; private set; }

        public Guid ProductGuid { get; private set; }

        public bool IsServerVersion { get; private set; }

        public string Description { get; private set; }

        public ProductMetadata Parent { get; private set; }

        public WindowsReleaseId ReleaseIdLimit { get; private set; }

        /// <summary>
        /// Both marks an entry that fits either architecture; WsusProductsLookup falls back to Both
        /// entries only when no entry matches x86 or x64 exactly.
        /// </summary>
        public enum OSArchitecture
        {
            x86,
            x64,
            Both
        }
    }
}
