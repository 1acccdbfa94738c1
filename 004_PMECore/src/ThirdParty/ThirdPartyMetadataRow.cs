/*
 * Turns one ThirdPartyApplicationMetadata record into a flat row of display and deployment fields,
 * all set in the constructor. Most values are copied across unchanged. Some are derived: the
 * installed flag comes from a version comparison, the reboot text from a flag, the superseded IDs
 * from a comma list, and the exclusive-install flag from a parsed string. The release date is
 * parsed only when possible, and GetProducts builds a one-level product-under-vendor tree. The
 * update category GUID is taken from the third-party Windows Update category when that lookup
 * returns one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;

namespace PME.Core.ThirdParty
{
    public class ThirdPartyMetadataRow
    {
        public string FileUrl { get; set; }
        public string FileSizeList { get; set; }
        public string InstallerFileNameList { get; set; }
        public string Guid { get; set; }
        public DateTime? InstalledOn { get; set; }
        public bool IsDeployable { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsUninstallable { get; set; }
        public bool ExclusiveInstall { get; set; }
        public string Product { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public System.Guid UpdateCategoryGuid { get; set; }

        public string Url { get; set; }

        public string Vendor { get; set; }

        public string Severity { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string RestartBehavior { get; set; }

        public IList<string> SupersededUpdateIDs { get; set; }

        public string LanguagesSupported { get; set; }

        public string Eula { get; set; }

        public string ThirdPartyName { get; set; }

        public bool Removable { get; set; }

        public List<ProductMetadata> Products { get; set; }

        public string RegistryKeyName { get; set; }

        public string InstalledVersion { get; set; }

        public string ApplicationId { get; set; }

        public ThirdPartyMetadataRow(ThirdPartyApplicationMetadata applicationMetadata)
        {
            this.FileUrl = applicationMetadata.InstallerUrlList;
            this.InstallerFileNameList = applicationMetadata.InstallerFileNameList;
            this.Guid = applicationMetadata.Guid;
            this.ApplicationId = applicationMetadata.ApplicationId;
            this.InstalledOn = applicationMetadata.InstalledOn;
            // Set to true for every row, whatever the source data says.
            this.IsDeployable = true;
            // An installed version equal to or above the latest one counts as installed; a lower
            // one does not.
            this.IsInstalled = applicationMetadata.InstalledVersion >= applicationMetadata.LatestVersion;
            this.IsUninstallable = true;
            this.Product = applicationMetadata.ProductName;
            // ToList materializes the sequence from GetProducts, so Products holds either an empty
            // list or a list with one element.
            this.Products = GetProducts(applicationMetadata).ToList();
            this.Title = applicationMetadata.Title;
            this.Description = applicationMetadata.Description;

            // When the lookup returns null, UpdateCategoryGuid keeps its default value,
            // Guid.Empty.
            var thirdParty = WindowsUpdateCategory.GetByCode(WindowsUpdateCategoryCode.ThirdParty);
            if (thirdParty != null)
            {
                this.UpdateCategoryGuid = thirdParty.Guid;
            }

            this.Url = applicationMetadata.InfoURL;
            this.Vendor = applicationMetadata.VendorName;
            this.RestartBehavior = applicationMetadata.RebootRequired ? "Always Requires Reboot" : "Never Reboots";
            this.Severity = applicationMetadata.Severity;
            // Splits on commas only, with no trimming, so "a, b" gives "a" and " b"; a null or
            // empty source gives an empty list rather than null.
            this.SupersededUpdateIDs = string.IsNullOrEmpty(applicationMetadata.SupersedingUpdates) ? new List<string>() : applicationMetadata.SupersedingUpdates.Split(new[] { ',' }).ToList();
            this.LanguagesSupported = applicationMetadata.LanguagesSupported;
            this.Eula = applicationMetadata.Eula;
            this.ThirdPartyName = applicationMetadata.Name;
            this.FileSizeList = applicationMetadata.InstallerSizeList;
            // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding white
            // space, and throws on null or any other text, so such a value makes the whole
            // constructor throw.
            this.ExclusiveInstall = Boolean.Parse(applicationMetadata.ExclusiveInstallString);
            this.Removable = applicationMetadata.Removable;

            DateTime releaseDate;
            // A missing or unparsable date leaves ReleaseDate at DateTime.MinValue instead of
            // throwing; TryParse reads the text using the current culture.
            if (!string.IsNullOrEmpty(applicationMetadata.DateReleased) &&
                DateTime.TryParse(applicationMetadata.DateReleased, out releaseDate))
            {
                this.ReleaseDate = releaseDate;
            }

            this.RegistryKeyName = applicationMetadata.RegistryKeyName;
            this.InstalledVersion = applicationMetadata.InstalledVersionString;
        }

        /// <summary>
        /// Returns an empty sequence unless both product name and product ID are non-empty.
        /// Otherwise it returns one product, and the vendor is attached as its Parent only when
        /// vendor name and vendor ID are both non-empty. For example, a product with a vendor name
        /// but an empty vendor ID gives one product with no parent.
        /// </summary>
        private IEnumerable<ProductMetadata> GetProducts(ThirdPartyApplicationMetadata applicationMetadata)
        {
            var productName = applicationMetadata.ProductName;
            var productId = applicationMetadata.ProductGuid;
            var vendorName = applicationMetadata.VendorName;
            var vendorId = applicationMetadata.VendorGuid;

            if (string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(productId))
            {
                return Enumerable.Empty<ProductMetadata>();
            }

            var product = new ProductMetadata()
            {
                Id = productId,
                Name = productName,
            };

            if (!string.IsNullOrEmpty(vendorName) && !string.IsNullOrEmpty(vendorId))
            {
                product.Parent = new ProductMetadata()
                {
                    Id = vendorId,
                    Name = vendorName
                };
            }

            return new List<ProductMetadata> { product };
        }
    }
}
