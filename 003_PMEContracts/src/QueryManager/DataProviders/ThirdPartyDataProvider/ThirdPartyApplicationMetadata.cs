/*
 * Maps one Application XML element, attribute by attribute, to string properties, and exposes
 * typed views computed from them on each read. Versions go through NormalizedVersion.Parse, while
 * Removable and RebootRequired go through Boolean.Parse. DisplayName and Title build labels from
 * the name, the platform and the latest version. InstalledOn prefers an assigned value and
 * otherwise parses DateInstalled, which yields a date only when the installed and latest versions
 * agree; IsInstalled follows InstalledOn. No derived value is cached, so changing a string
 * property changes them all at once.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using MspPlatform.Contracts.Common;

namespace PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider
{
    [XmlType("Application")]
    public class ThirdPartyApplicationMetadata
    {
        /// <summary>
        /// Set only through the InstalledOn setter; while it is null, InstalledOn is recomputed
        /// from DateInstalledString on each read, and assigning null brings that parsing back.
        /// </summary>
        private DateTime? _installedOn;

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute("Product_Name")]
        public string ProductName { get; set; }

        [XmlAttribute("Product_GUID")]
        public string ProductGuid { get; set; }

        [XmlAttribute("ApplicationId")]
        public string ApplicationId { get; set; }

        [XmlAttribute("Vendor")]
        public string VendorGuid { get; set; }

        [XmlAttribute("RegistryKeyName")]
        public string RegistryKeyName { get; set; }

        [XmlAttribute("InstalledVersion")]
        public string InstalledVersionString { get; set; }

        /// <summary>
        /// Read-only and XmlIgnore, so serialization touches only InstalledVersionString; the parse
        /// runs on every access.
        /// </summary>
        [XmlIgnore]
        public NormalizedVersion InstalledVersion
        {
            get { return NormalizedVersion.Parse(InstalledVersionString); }
        }

        [XmlAttribute("DateInstalled")]
        public string DateInstalledString { get; set; }

        [XmlAttribute("LatestVersion")]
        public string LatestVersionString { get; set; }

        [XmlIgnore]
        public NormalizedVersion LatestVersion
        {
            get { return NormalizedVersion.Parse(LatestVersionString); }
        }

        [XmlAttribute("DateReleased")]
        public string DateReleased { get; set; }

        [XmlAttribute("languagesSupported")]
        public string LanguagesSupported { get; set; }

        [XmlAttribute("installer")]
        public string Guid { get; set; }

        [XmlAttribute("installer_platform")]
        public string InstallerPlatform { get; set; }

        [XmlAttribute("installer_size")]
        public string InstallerSizeList { get; set; }

        [XmlAttribute("installer_url")]
        public string InstallerUrlList { get; set; }

        [XmlAttribute("installer_filename")]
        public string InstallerFileNameList { get; set; }

        [XmlAttribute("installer_Checksum")]
        public string InstallerChecksumList { get; set; }

        [XmlAttribute("superseding")]
        public string SupersedingUpdates { get; set; }

        [XmlAttribute("Description")]
        public string Description { get; set; }

        [XmlAttribute("InfoURL")]
        public string InfoURL { get; set; }

        /// <summary>
        /// The XML attribute is spelled Removeable, and XmlSerializer matches that exact name when
        /// reading.
        /// </summary>
        [XmlAttribute("Removeable")]
        public string RemovableString { get; set; }

        [XmlIgnore]
        public bool Removable
        {
            // Boolean.Parse accepts true or false in any letter case, with surrounding whitespace
            // allowed. A missing attribute throws ArgumentNullException, and any other text throws
            // FormatException.
            get { return Boolean.Parse(RemovableString); }
        }

        /// <summary>
        /// RebootRequired reads this RestartBehaviour text with Boolean.Parse, so it must be true
        /// or false.
        /// </summary>
        [XmlAttribute("RestartBehaviour")]
        public string RebootRequiredString { get; set; }

        [XmlIgnore]
        public bool RebootRequired
        {
            get { return Boolean.Parse(RebootRequiredString); }
        }

        [XmlAttribute("MustBeInstalledExclusively")]
        public string ExclusiveInstallString { get; set; }

        [XmlAttribute("EULA")]
        public string Eula { get; set; }

        [XmlIgnore]
        public string DisplayName
        {
            get 
            {
                // Example: Name "Viewer" with platform "64" gives "Viewer (x64)", and "32" gives
                // "Viewer (x86)"; any other value, null included, returns Name unchanged.
                switch (InstallerPlatform)
                {
                    case "32":
                        return Name + " (x86)";

                    case "64":
                        return Name + " (x64)";

                    default:
                        return Name;
                }
            }
        }

        [XmlIgnore]
        public string Title
        {
            // Joins DisplayName and the string form of LatestVersion with a space, parsing
            // LatestVersionString again on each read.
            get { return string.Format("{0} {1}", DisplayName, LatestVersion); }
        }

        [XmlIgnore]
        public DateTime? InstalledOn
        {
            get
            {
                // An assigned value wins and is returned as is; only a parsed date goes through
                // ToLocalTime.
                var dateInstalled = _installedOn;
                if (!dateInstalled.HasValue)
                {
                    var parsedDateInstalled = ParseDateInstalled();
                    return parsedDateInstalled?.ToLocalTime();
                }

                return dateInstalled;
            }
            set { _installedOn = value; }
        }

        /// <summary>
        /// Not mapped to XML; stays null unless set in code.
        /// </summary>
        [XmlIgnore]
        public string VendorName { get; set; }

        [XmlAttribute("Severity")]
        public string Severity { get; set; }

        public bool IsInstalled
        {
            // True exactly when InstalledOn yields a date, so assigning InstalledOn overrides the
            // parsed attribute.
            get { return InstalledOn.HasValue; }
        }

        /// <summary>
        /// Returns null, meaning not installed, for empty text, for mismatched installed and latest
        /// versions, for a year of 1900 or earlier, and for text not in the exact yyyy-MM-dd HH:mm
        /// form.
        /// </summary>
        private DateTime? ParseDateInstalled()
        {
            if (string.IsNullOrEmpty(DateInstalledString))
            {
                return null;
            }                

            // Verify the InstalledVersion matches the LatestVersion so that a patch is only considered installed/not installed based on
            // the latest version available.  This is a fix for situations where there's a discrepancy between the InstalledVersion in
            // our Application XML (or 3rdparty repository for newer apps) and AppVersion in appconfig.ini.  This should be considered
            // not installed.  This will be considered installed again when we detect an update or new version of the app and update
            // these fields.
            if (InstalledVersion != LatestVersion)
            {
                return null;
            }

            DateTime localDateInstalled;
            try
            {
                // The invariant culture keeps the format independent of machine settings, and a
                // time without a zone is taken as local.
                var providedDateInstalled = DateTime.ParseExact(DateInstalledString, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                if (providedDateInstalled.Year > 1900)
                {
                    localDateInstalled = providedDateInstalled;
                }
                else
                {
                    return null;
                }

                return localDateInstalled;
            }
            catch
            {
                // Any parse failure, such as a wrong separator or missing minutes, ends as null
                // rather than an exception.
                return null;
            }
        }
    }
}
