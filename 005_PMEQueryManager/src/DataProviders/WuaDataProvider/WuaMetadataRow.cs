/*
 * Turns one Windows Update Agent IUpdate into a plain record. It copies scalar properties and
 * converts the nested category, identity, image and installation-behaviour objects into local
 * types. From the categories it derives the product list, and from the supplied update history it
 * derives the install status. The constructor's order matters: ConvertCategories sets Product and
 * UpdateCategoryGuid as side effects, GetProducts reads the finished Categories, and MergeHistory
 * needs Guid and IsInstalled already assigned. Download URLs and sizes are gathered only when
 * asked for, through static helpers chosen by update type.
 */
using PME.Core.Wua;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PME.Core;
using PME.Contracts.QueryManager;
using PME.Core.Common;

namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    public class WuaMetadataRow
    {
        public string Vendor { get; } = "Microsoft";

        /// <summary>
        /// Leaves every property at its default. Only the other constructor fills values from an
        /// update.
        /// </summary>
        public WuaMetadataRow(){}

        public WuaMetadataRow(string guid, WUApiLib.IUpdate update, bool isSuperseded, Dictionary<string, List<UpdateHistoryRecord>> history, bool withFileUrls)
        {
            Title = update.Title;
            AutoSelectOnWebSites = update.AutoSelectOnWebSites;
            CanRequireSource = update.CanRequireSource;
            // Besides building the list, this sets Product and UpdateCategoryGuid from the
            // categories it walks.
            Categories = ConvertCategories(update.Categories);
            Deadline = update.Deadline;
            DeltaCompressedContentAvailable = update.DeltaCompressedContentAvailable;
            DeltaCompressedContentPreferred = update.DeltaCompressedContentPreferred;
            Description = update.Description;
            EulaAccepted = update.EulaAccepted;
            EulaText = update.EulaText;
            HandlerId = update.HandlerID;
            Identity = ConvertIdentity(update.Identity);
            Image = ConvertImage(update.Image);
            InstallationBehavior = ConvertInstallationBehavior(update.InstallationBehavior);
            IsBeta = update.IsBeta;
            IsDownloaded = update.IsDownloaded;
            IsHidden = update.IsHidden;
            IsInstalled = update.IsInstalled;
            IsMandatory = update.IsMandatory;
            IsUninstallable = update.IsUninstallable;
            Languages = update.Languages.StringCollectionToList();
            // ReleaseDate is taken from the update's last deployment change time.
            ReleaseDate = update.LastDeploymentChangeTime;
            MaxDownloadSize = update.MaxDownloadSize;
            MinDownloadSize = update.MinDownloadSize;
            MoreInfoUrls = update.MoreInfoUrls.StringCollectionToList();
            MsrcSeverity = update.MsrcSeverity;
            RecommendedCpuSpeed = update.RecommendedCpuSpeed;
            RecommendedHardDiskSpace = update.RecommendedHardDiskSpace;
            RecommendedMemory = update.RecommendedMemory;
            ReleaseNotes = update.ReleaseNotes;
            SecurityBulletinIDs = update.SecurityBulletinIDs.StringCollectionToList();
            SupersededUpdateIDs = update.SupersededUpdateIDs.StringCollectionToList();
            SupportUrl = update.SupportUrl;
            Type = update.Type.ToString();
            UninstallationNotes = update.UninstallationNotes;
            UninstallationBehavior = ConvertInstallationBehavior(update.UninstallationBehavior);
            UninstallationSteps = update.UninstallationSteps.StringCollectionToList();
            KbArticleIDs = update.KBArticleIDs.StringCollectionToList();
            DeploymentAction = update.DeploymentAction.ToString();
            DownloadPriority = update.DownloadPriority.ToString();

            // Guid must be set before MergeHistory runs, because it is the key looked up in the
            // history dictionary.
            Guid = guid;
            IsSuperseded = isSuperseded;
            RestartBehaviour = GetRestartBehaviour(update);
            // Revision stays null when the update has no identity.
            Revision = update.Identity?.RevisionNumber.ToString(CultureInfo.InvariantCulture);

            // Categories was assigned above. GetProducts returns an empty list when it is null.
            Products = GetProducts(Categories).ToList();

            // The decimal-to-long cast drops any fraction, and it throws OverflowException if the
            // value is outside the long range.
            SizeNeededInBytes = (long) update.MinDownloadSize;

            // Runs after IsInstalled and Guid are set, because both decide the resulting status.
            MergeHistory(history);
            if (withFileUrls)
            {
                // Sizes are joined in the same order as URLs, so entry n of each list belongs to
                // the same file. Example: a software update with two bundled updates gives FileUrl
                // "u1,u2" and FileSizeList "0,0".
                var indexedFileInfos = GetFileInfos(update);
                FileUrl = string.Join(",", indexedFileInfos.Select(x => x.DownloadUrl));
                FileSizeList = string.Join(",", indexedFileInfos.Select(x => x.SizeNeededInBytes));
            }  
        }

        public bool AutoSelectOnWebSites { get; set; }
        public bool CanRequireSource { get; set; }
        public IList<WuaMetadataRowCategory> Categories { get; set; }
        public object Deadline { get; set; }
        public bool DeltaCompressedContentAvailable { get; set; }
        public bool DeltaCompressedContentPreferred { get; set; }
        public string DeploymentAction { get; set; }
        public string Description { get; set; }
        public string DownloadPriority { get; set; }
        public bool EulaAccepted { get; set; }
        public string EulaText { get; set; }
        public string Guid { get; set; }
        public string HandlerId { get; set; }
        public WuaMetadataRowIdentity Identity { get; set; }
        public WuaMetadataRowImageInformation Image { get; set; }
        public WuaMetadataRowInstallationBehavior InstallationBehavior { get; set; }
        public bool IsBeta { get; set; }
        public bool IsDownloaded { get; set; }
        public bool IsHidden { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsSuperseded { get; set; }
        public bool IsUninstallable { get; set; }
        /// <summary>
        /// Non-empty only when there is exactly one KB article ID. Zero, several or a null list all
        /// give an empty string.
        /// </summary>
        public string Kb => KbArticleIDs?.Count() == 1 ? KbArticleIDs.First() : string.Empty;
        public IList<string> KbArticleIDs { get; set; }
        public IList<string> Languages { get; set; }
        public DateTime? LastDeploymentChangeAttemptTime { get; set; }
        public UpdateStatus LastDeploymentChangeAttemptStatus { get; set; }
        public DateTime? InstalledOn { get; set; }
        public DateTime ReleaseDate { get; set; }
        public decimal MaxDownloadSize { get; set; }
        public decimal MinDownloadSize { get; set; }
        public IList<string> MoreInfoUrls { get; set; }
        public string MsrcSeverity { get; set; }
        public string Product { get; set; }
        public List<ProductMetadata> Products{ get; set; }
        public int RecommendedCpuSpeed { get; set; }
        public int RecommendedHardDiskSpace { get; set; }
        public int RecommendedMemory { get; set; }
        public string ReleaseNotes { get; set; }
        public IList<string> SecurityBulletinIDs { get; set; }
        public IList<string> SupersededUpdateIDs { get; set; }
        public string SupportUrl { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public WuaMetadataRowInstallationBehavior UninstallationBehavior { get; set; }

        public string UninstallationNotes { get; set; }
        public IList<string> UninstallationSteps { get; set; }
        /// <summary>
        /// Same rule as Kb: a value only when there is exactly one security bulletin ID.
        /// </summary>
        public string BulletinId => SecurityBulletinIDs?.Count() == 1 ? SecurityBulletinIDs.First() : string.Empty;
        /// <summary>
        /// Prefers the first more-info URL and falls back to SupportUrl, which may itself be null.
        /// </summary>
        public string Url => MoreInfoUrls != null && MoreInfoUrls.Any() ? MoreInfoUrls.First() : SupportUrl;
        /// <summary>
        /// False when the installation behaviour is missing as well as when it can ask for user
        /// input.
        /// </summary>
        public bool IsDeployable => InstallationBehavior != null && !InstallationBehavior.CanRequestUserInput;
        public Guid UpdateCategoryGuid { get; set; }

        public string FileUrl { get; set; }
        public string FileSizeList { get; set; }
        /// <summary>
        /// Compares strings because ConvertInstallationBehavior stores Impact as the enum's
        /// ToString() text.
        /// </summary>
        public bool ExclusiveInstall => InstallationBehavior != null && InstallationBehavior.Impact == WUApiLib.InstallationImpact.iiRequiresExclusiveHandling.ToString();
        public string RestartBehaviour { get; set; }
        public bool MayRequestUserInput => InstallationBehavior != null && InstallationBehavior.CanRequestUserInput;
        public string Revision { get; set; }
        public long SizeNeededInBytes { get; set; }

        public static string GetUpdateIdentity(WUApiLib.IUpdate update)
        {
            // Returns the update ID when an identity exists (empty if that ID is null), otherwise
            // the title, and an empty string for a null update.
            return update?.Identity != null ? update.Identity.UpdateID ?? string.Empty : update != null ? update.Title ?? string.Empty : string.Empty;
        }
        /// <summary>
        /// Driver updates list their own download contents and software updates list their bundled
        /// updates. Any other type yields an empty sequence, so the type guards in the helpers are
        /// not hit from here.
        /// </summary>
        public static IEnumerable<IndexedFileInfo> GetFileInfos(WUApiLib.IUpdate update)
        {
            switch (update.Type)
            {
                case WUApiLib.UpdateType.utDriver:
                    return GetIndexedFileInfoForDriver(update);
                case WUApiLib.UpdateType.utSoftware:
                    return GetIndexedFileInfoForSoftware(update);
                default:
                    return Enumerable.Empty<IndexedFileInfo>();
            }
        }

        /// <summary>
        /// Starts from Installed or NotInstalled based on IsInstalled, and refines it only when
        /// history exists for this Guid. The entries are sorted in place, newest first, so the
        /// caller's list is reordered, and entries[0] is the most recent attempt.
        /// </summary>
        private void MergeHistory(Dictionary<string, List<UpdateHistoryRecord>> histories)
        {
            LastDeploymentChangeAttemptStatus = IsInstalled ? UpdateStatus.Installed : UpdateStatus.NotInstalled;

            if (histories == null || !histories.ContainsKey(Guid))
            {
                return;
            }

            var entries = histories[Guid];

            if (entries == null || !entries.Any())
            {
                return;
            }

            entries.Sort(new UpdateHistoryEntryComparer());
            UpdateLastDeploymentChangeAttemptFromHistory(entries[0]);
        }

        private void UpdateLastDeploymentChangeAttemptFromHistory(UpdateHistoryRecord history)
        {
            // For installed updates the newest record supplies InstalledOn, converted from UTC to
            // local time. Only in-progress and succeeded-with-errors change the status; every
            // other result code, including failed, keeps Installed.
            if (IsInstalled)
            {
                InstalledOn = history.DateUtc.ToLocalTime();

                switch (history.ResultCode)
                {
                    case WUApiLib.OperationResultCode.orcInProgress:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.InProgress;
                        break;
                    case WUApiLib.OperationResultCode.orcSucceededWithErrors:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.InstalledWithError;
                        break;
                    default:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.Installed;
                        break;
                }
            }
            else
            {
                // For updates that are not installed, only aborted, failed and in-progress results
                // are kept. Any other code, including a success, reads as NotInstalled.
                switch (history.ResultCode)
                {
                    case WUApiLib.OperationResultCode.orcAborted:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.Aborted;
                        break;
                    case WUApiLib.OperationResultCode.orcFailed:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.Failed;
                        break;
                    case WUApiLib.OperationResultCode.orcInProgress:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.InProgress;
                        break;
                    default:
                        LastDeploymentChangeAttemptStatus = UpdateStatus.NotInstalled;
                        break;
                }
            }
        }

        /// <summary>
        /// Makes one entry per download content, numbered from 1. A size is known only when there
        /// is exactly one content, and then it is MinDownloadSize. With two or more, each size is
        /// 0.
        /// </summary>
        private static IEnumerable<IndexedFileInfo> GetIndexedFileInfoForDriver(WUApiLib.IUpdate update)
        {
            if (update.Type != WUApiLib.UpdateType.utDriver)
            {
                throw new NotSupportedException($"GetFileUrlsForDriver => Wrong update type {update.Type}");
            }

            var result = new List<IndexedFileInfo>();

            if (update.DownloadContents != null)
            {
                var index = 1;
                var downloadContents = update.DownloadContents;
                for (var i = 0; i < downloadContents.Count; i++)
                {
                    var sizeNeededInBytes = 0L;
                    if (downloadContents.Count == 1)
                    {
                        sizeNeededInBytes = (long) update.MinDownloadSize;
                    }
                    var fileInfo = new IndexedFileInfo
                    {
                        Index = index++,
                        SizeNeededInBytes = sizeNeededInBytes,
                        DownloadUrl = downloadContents[i].DownloadUrl
                    };
                    result.Add(fileInfo);
                }
            }

            return result;
        }
        /// <summary>
        /// Makes one entry per bundled update, numbered from 1, using the first download URL of
        /// each bundle or an empty string when it has none. As with drivers, the size is filled
        /// only when there is a single bundle.
        /// </summary>
        private static IEnumerable<IndexedFileInfo> GetIndexedFileInfoForSoftware(WUApiLib.IUpdate update)
        {
            if (update.Type != WUApiLib.UpdateType.utSoftware)
            {
                throw new NotSupportedException($"GetFileUrlsForSoftware => Wrong update type {update.Type}");
            }

            var result = new List<IndexedFileInfo>();

            if (update.BundledUpdates != null)
            {
                var index = 1;
                var bundledUpdates = update.BundledUpdates;
                for (var i = 0; i < bundledUpdates.Count; i++)
                {
                    var sizeNeededInBytes = 0L;
                    if (bundledUpdates.Count == 1)
                    {
                        sizeNeededInBytes = (long)update.MinDownloadSize;
                    }
                    var downloadContents = bundledUpdates[i].DownloadContents;
                    var fileInfo = new IndexedFileInfo
                    {
                        Index = index++,
                        SizeNeededInBytes = sizeNeededInBytes,
                        DownloadUrl =  downloadContents !=null && downloadContents.Count > 0 ? downloadContents[0].DownloadUrl : string.Empty
                    };

                    result.Add(fileInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null, not an empty list, when the update has no category collection. If several
        /// product categories are present, Product ends up holding the name of the last one.
        /// </summary>
        private IList<WuaMetadataRowCategory> ConvertCategories(WUApiLib.ICategoryCollection updateCategories)
        {
            IList<WuaMetadataRowCategory> categories = null;
            if (updateCategories != null)
            {
                categories = new List<WuaMetadataRowCategory>();
                for (var i = 0; i < updateCategories.Count; i++)
                {
                    var category = updateCategories[i];
                    var newCat = new WuaMetadataRowCategory(category);
                    categories.Add(newCat);

                    if (category.Type == CategoryType.Product.ToString())
                    {
                        Product = category.Name;
                    }
                    else if (category.Type == CategoryType.UpdateClassification.ToString())
                    {
                        // new Guid throws FormatException on a malformed CategoryID, and that
                        // exception leaves the constructor.
                        UpdateCategoryGuid = WindowsUpdateCategory.GetByGuid(new Guid(category.CategoryID)).Guid;
                    }
                }
            }
            return categories;
        }

        private IEnumerable<ProductMetadata> GetProducts(IList<WuaMetadataRowCategory> categories)
        {
            if (categories == null || !categories.Any())
            {
                return Enumerable.Empty<ProductMetadata>();
            }

            var productTypeStr = CategoryType.Product.ToString();
            // Relies on each WuaMetadataRowCategory being a WuaCategory. Cast throws
            // InvalidCastException otherwise.
            var productCategories = categories.Cast<WuaCategory>().ToList().Where(c => c.Type == productTypeStr);

            var productMetadatas = new List<ProductMetadata>();
            foreach (var category in productCategories)
            {
                var productMetadata = CreateProductMetadata(category);
                if (productMetadata == null)
                {
                    continue;
                }

                productMetadatas.Add(productMetadata);
            }

            return productMetadatas;
        }

        /// <summary>
        /// Recursion copies the whole parent chain, ending at a category whose Parent is null.
        /// </summary>
        private ProductMetadata CreateProductMetadata(WuaCategory category)
        {
            var productMetadata = new ProductMetadata
            {
                Name = category.Name,
                Id = category.CategoryId,
            };

            if (category.Parent != null)
            {
                productMetadata.Parent = CreateProductMetadata(category.Parent);
            }

            return productMetadata;
        }
        /// <summary>
        /// Returns null when there is no behaviour. Impact and RebootBehavior are stored as enum
        /// names, which ExclusiveInstall depends on.
        /// </summary>
        private static WuaMetadataRowInstallationBehavior ConvertInstallationBehavior(WUApiLib.IInstallationBehavior installationBehavior)
        {
            WuaMetadataRowInstallationBehavior retval = null;

            if (installationBehavior != null)
            {
                retval = new WuaMetadataRowInstallationBehavior
                {
                    CanRequestUserInput = installationBehavior.CanRequestUserInput,
                    Impact = installationBehavior.Impact.ToString(),
                    RebootBehavior = installationBehavior.RebootBehavior.ToString(),
                    RequiresNetworkConnectivity = installationBehavior.RequiresNetworkConnectivity,
                };
            }

            return retval;
        }

        /// <summary>
        /// Maps the three known reboot behaviours to display text. A missing behaviour or any other
        /// value gives an empty string.
        /// </summary>
        private string GetRestartBehaviour(WUApiLib.IUpdate update)
        {
            if (update.InstallationBehavior == null)
            {
                return string.Empty;
            }

            switch (update.InstallationBehavior.RebootBehavior)
            {
                case WUApiLib.InstallationRebootBehavior.irbAlwaysRequiresReboot:
                    return "Always Requires Reboot";
                case WUApiLib.InstallationRebootBehavior.irbCanRequestReboot:
                    return "Can Request Reboot";
                case WUApiLib.InstallationRebootBehavior.irbNeverReboots:
                    return "Never Reboots";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null for a null identity, so Identity can be null while Revision is also null.
        /// </summary>
        private static WuaMetadataRowIdentity ConvertIdentity(WUApiLib.IUpdateIdentity identity)
        {
            WuaMetadataRowIdentity retval = null;

            if (identity != null)
            {
                retval = new WuaMetadataRowIdentity
                {
                    RevisionNumber = identity.RevisionNumber,
                    UpdateId = identity.UpdateID,
                };
            }

            return retval;
        }
        /// <summary>
        /// Returns null for a null image, otherwise copies its text, size and source fields.
        /// </summary>
        private WuaMetadataRowImageInformation ConvertImage(WUApiLib.IImageInformation image)
        {
            WuaMetadataRowImageInformation retval = null;

            if (image != null)
            {
                retval = new WuaMetadataRowImageInformation
                {
                    AltText = image.AltText,
                    Height = image.Height,
                    Source = image.Source,
                    Width = image.Width,
                };
            }

            return retval;
        }

        /// <summary>
        /// Negating CompareTo sorts by DateUtc in descending order. A record at a later time T2
        /// comes before one at T1, so index 0 holds the latest.
        /// </summary>
        private class UpdateHistoryEntryComparer : IComparer<UpdateHistoryRecord>
        {
            public int Compare(UpdateHistoryRecord x, UpdateHistoryRecord y)
            {
                return -x.DateUtc.CompareTo(y.DateUtc);
            }
        }
    }
}
