/*
 * Turns one PatchMetadata record into a flat row of patch fields for a Microsoft patch. The
 * constructor copies most values as they are and converts a few of them: it splits lists, parses
 * the size, keeps the first bulletin ID, joins the file URLs and sizes, and turns the
 * classification string into a Guid. Last, it looks up each comma-separated product GUID and
 * attaches each supported product through AddProduct. Any exception during construction is logged
 * and rethrown, so the caller never receives a partly built row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Core.WsusProductsLookup;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;

namespace PME.QueryManager.DataProviders
{
    public class CommonPatchMetadataRow
    {
        private readonly IMspLog _logger;

        #region Properties

        private const string ClassName = "CommonPatchMetadataRow";
        public List<ProductMetadata> Products { get; set; } = new List<ProductMetadata>();
        public string Vendor => "Microsoft";

        #endregion

        public CommonPatchMetadataRow(IMspLog logger, PatchMetadata patch)
        {
            _logger = logger;
            try
            {
                // Copy patch properties
                Description = patch.Description;
                Severity = patch.Severity;
                ReleaseDate = patch.CreationDate;
                ClassificationGuid = patch.ClassificationGuid;
                InfoUrls = patch.InfoUrls;
                // UninstallSupported is set to true for every row rather than read from the patch,
                // and IsThirdParty below is likewise always false.
                UninstallSupported = true;
                Eula = patch.Eula;

                DeadlineSupported = patch.DeadlineSupported;
                Product = patch.Product;
                Removable = patch.Removable;
                RestartBehavior = patch.RestartBehavior;
                MayRequestUserInput = patch.MayRequestUserInput;
                ExclusiveInstall = patch.ExclusiveInstall;
                // The split on commas does not trim entries, and an empty string yields a one-item
                // list holding an empty string.
                SupersededUpdateIDs = patch.SupersedingUpdates.Split(',').ToList();
                LanguagesSupported = patch.LanguagesSupported;
                InstalledDate = patch.InstalledDate;
                IsSuperseded = patch.IsSuperseded;
                Architecture = patch.Architecture;
                Guid = patch.Guid;

                ThirdPartyName = patch.ThirdPartyName;
                Title = patch.Title;
                Revision = patch.Revision;
                Kb = patch.KbId;
                Type = patch.Type;
                IsThirdParty = false;
                IsLanguagePack = patch.IsLanguagePack;

                IsInstalled = patch.IsInstalled;
                // Null or empty gives 0, and otherwise "1048576" gives 1048576. Non-numeric text
                // throws, which the catch logs and rethrows.
                SizeNeededInBytes = string.IsNullOrEmpty(patch.SizeNeededInBytes) ? 0 : long.Parse(patch.SizeNeededInBytes);
                
                // Only the first comma-separated ID is kept, untrimmed, so "A,B" gives "A".
                BulletinId = string.IsNullOrEmpty(patch.SecurityBulletinIds) ? string.Empty : patch.SecurityBulletinIds.Split(',').First();

                // URLs and sizes are joined in the same order, so the nth entry of FileUrl pairs
                // with the nth entry of FileSizeList. An empty IndexedFileInfo gives an empty
                // FileUrl, which makes IsDeployable false.
                FileUrl = string.Join(",", (patch.IndexedFileInfo.Select(x => x.DownloadUrl)));
                FileSizeList = string.Join(",", (patch.IndexedFileInfo.Select(x => x.SizeNeededInBytes)));

                // This must run after ClassificationGuid is assigned above, because it parses that
                // value.
                FillUpdateCategory();

                // This runs after Product, Title and Guid are set. AddProduct only fills Product
                // when it is still empty, and the parse warning quotes Title and Guid.
                AttachLinkedProducts(patch);
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown with its original stack, so construction
                // still fails.
                _logger.Error($"{ClassName}.ctor => {ex}");
                throw;
            }
        }

        /// <summary>
        /// The product name becomes Product only when Product is empty and the product's Id equals
        /// the patch's ProductGuid value. The product is always appended to Products, even if it is
        /// already there.
        /// </summary>
        public void AddProduct(PatchMetadata patchMetadata, ProductMetadata product)
        {
            if (string.IsNullOrEmpty(Product) && product.Id == patchMetadata.ProductGuid)
            {
                Product = product.Name;
            }

            Products.Add(product);
        }

        public string Architecture { get; set; }
        public string ClassificationGuid { get; set; }
        public DateTime ReleaseDate { get; set; }
        public bool DeadlineSupported { get; set; }
        public string Description { get; set; }
        public string Eula { get; set; }
        public bool ExclusiveInstall { get; set; }
        public string Guid { get; set; }
        public string InfoUrls { get; set; }
        public DateTime? InstalledDate { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsLanguagePack { get; set; }
        public bool IsSuperseded { get; set; }
        public bool IsThirdParty { get; set; }
        public string Kb { get; set; }
        public string LanguagesSupported { get; set; }
        public bool MayRequestUserInput { get; set; }
        public string Product { get; set; }
        public bool Removable { get; set; }
        public string RestartBehavior { get; set; }
        public string Revision { get; set; }
        public string Severity { get; set; }
        public long SizeNeededInBytes { get; set; }
        public IList<string> SupersededUpdateIDs { get; set; }
        public string ThirdPartyName { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool UninstallSupported { get; set; }
        public Guid UpdateCategoryGuid { get; set; }

        public string BulletinId { get; set; }

        /// <summary>
        /// The row counts as deployable only when at least one download URL was joined into
        /// FileUrl.
        /// </summary>
        public bool IsDeployable => !string.IsNullOrEmpty(FileUrl);
        public string FileUrl { get; set; }

        public string FileSizeList { get; set; }

        /// <summary>
        /// A null ProductGuid attaches nothing. Each entry is trimmed and lower-cased before
        /// parsing, so " ABC…" and "abc…" resolve the same way. Entries that fail to parse are
        /// logged as warnings and skipped, and GUIDs that the lookup maps to null are logged at
        /// debug level and skipped.
        /// </summary>
        private void AttachLinkedProducts(PatchMetadata patchMetadata)
        {
            if (patchMetadata.ProductGuid == null)
            {
                return;
            }

            var productGuids = patchMetadata.ProductGuid.Split(',').Select(x => x.Trim().ToLower(CultureInfo.InvariantCulture));
            foreach (var productGuidString in productGuids)
            {
                if (!System.Guid.TryParse(productGuidString, out var productGuid))
                {
                    _logger.Warn($"Couldn't parse ProductGuid [{productGuidString}] for SIS patch {Title} [{Guid}]");
                    continue;
                }
                
                var productMetadata = WsusProductsLookup.ConvertToProductMetadata(productGuid);
                if (productMetadata != null)
                {
                    AddProduct(patchMetadata, productMetadata);
                }
                else
                {
                    _logger.Debug($"    Skipping unsupported product: {productGuid}");
                }
            }
        }

        private void FillUpdateCategory()
        {
            // new Guid throws on a null or malformed string, and the constructor's catch logs that
            // and rethrows it.
            UpdateCategoryGuid = new Guid(ClassificationGuid);
        }
    }
}
