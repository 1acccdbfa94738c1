/*
 * Holds one scanned result row as a source tag plus a dictionary of named values, and
 * MetadataRowFieldName collects the standard key names. Keys are plain strings, so producers and
 * consumers must agree on the exact text; each constant's value is its own name.
 */
using System.Collections.Generic;

namespace PME.Contracts.QueryManager
{
    public class MetadataRow
    {
        public string Source { get; set; }
        /// <summary>
        /// Not initialized here, so a new row has null Fields until one is assigned; the values are
        /// untyped and have to be cast when read.
        /// </summary>
        public Dictionary<string, object> Fields { get; set; }
    }

    /// <summary>
    /// Some keys are const and others static readonly. Only const values can appear in switch case
    /// labels and attribute arguments, and they are compiled into callers, so changing a const
    /// means rebuilding its users. Static readonly values are read at run time.
    /// </summary>
    public static class MetadataRowFieldName
    {
        public static readonly string DataProviderType = "DataProviderType";
        public static readonly string IsInstalled = "IsInstalled";

        public static readonly string Product = "Product";
        public static readonly string BulletinId = "BulletinId";
        public static readonly string InstalledOn = "InstalledOn";
        public static readonly string Kb = "Kb";
        public static readonly string Title = "Title";
        public static readonly string Url = "Url";
        public static readonly string Severity = "Severity";

        public const string Eula = "Eula";
        public static readonly string Guid = "Guid";
        public const string SupersededUpdateIDs = "SupersededUpdateIDs";
        public const string Revision = "Revision";
        public const string Type = "Type";
        public const string Description = "Description"; 
        public static readonly string Vendor = "Vendor";
        public const string SizeNeededInBytes = "SizeNeededInBytes";
        public const string Deadline = "Deadline";
        public const string DeadlineSupported = "DeadlineSupported";
        public const string MayRequestUserInput = "MayRequestUserInput";
        public const string ExclusiveInstall = "ExclusiveInstall";
        public const string LanguagesSupported = "LanguagesSupported";
        /// <summary>
        /// Languages and LanguagesSupported are separate keys, as are Product and Products; each
        /// one maps to its own entry.
        /// </summary>
        public const string Languages = "Languages";
        public const string LastDeploymentChangeAttemptStatus = "LastDeploymentChangeAttemptStatus";
        public const string Categories = "Categories";
        public static readonly string IsDeployable = "IsDeployable";
        public static readonly string FileUrl = "FileUrl";
        public const string ThirdPartyName = "ThirdPartyName";
        public const string RestartBehaviour = "RestartBehaviour";
        public const string IsSuperseded = "IsSuperseded";
        public const string ReleaseDate = "ReleaseDate";
        public const string UninstallationNotes = "UninstallationNotes";
        public const string Architecture = "Architecture";
        public const string Removable = "Removable";
        public const string Products = "Products";
        public static readonly string FileSizeList = "FileSizeList";
        public const string RegistryKeyName = "RegistryKeyName";
        public const string InstalledVersion = "InstalledVersion";
        public static readonly string IsUninstallable = "IsUninstallable";
        public const string UninstallationBehavior = "UninstallationBehavior";
        public const string FoundByWua = "FoundByWua";
        public const string WaitingForReboot = "WaitingForReboot";
        public const string ApplicationId = "ApplicationId";
        public static readonly string UpdateCategoryGuid = "UpdateCategoryGuid";
        public const string RequiresManualApproval = "RequiresManualApproval";
        public static readonly string InstallerFileNameList = "InstallerFileNameList";
    }
}
