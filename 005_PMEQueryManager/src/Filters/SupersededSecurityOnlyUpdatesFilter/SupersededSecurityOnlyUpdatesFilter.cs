/*
 * Removes security-only update rows from a metadata list when something already installed makes
 * them unnecessary. There are two passes, and they run in a fixed order. The first pass builds a
 * superseding tree from a repository. For each installed row found in that tree, it collects every
 * update below that row. The second pass uses pattern providers to read dates from titles. It
 * finds the newest installed preview rollup, for Windows and separately for .NET. It then drops
 * security-only updates from the configured source whose dates fall on or before that rollup. Each
 * pass writes an audit entry for every row it removes and edits the caller's list in place.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    [WorkflowElement("SupersededSecurityOnlyUpdatesFilter")]
    internal class SupersededSecurityOnlyUpdatesFilter : IFilter
    {
        /// <summary>
        /// Only rows that have a non-empty Guid field are matched against the removal lists, so
        /// rows without a Guid always survive both passes.
        /// </summary>
        private readonly Func<MetadataRow, bool> ExistsGuidPredicate = (row =>
        {
            return row.Fields.ContainsKey("Guid") && !string.IsNullOrEmpty((string)row.Fields["Guid"]);
        });
        private const string ClassName = "SupersededSecurityOnlyUpdatesFilter";

        private readonly IMspLog _logger;
        private readonly ISupersedingSecurityUpdatesRepositoryProvider _supersedingSecurityUpdatesRepositoryProvider;
        private readonly ISecurityOnlyUpdatePatternProvider _securityOnlyUpdatePatternProvider;
        private readonly IPreviewRollupPatternRepositoryProvider _previewRollupPatternRepositoryProvider;
        private readonly IPreviewRollupForDotNetPatternProvider _previewRollupForDotNetPatternProvider;
        private readonly ISecurityOnlyUpdateForDotNetPatternProvider _securityOnlyUpdateForDotNetPatternProvider;

        /// <summary>
        /// Resolves each dependency from the Windsor container and chains to the explicit
        /// constructor below, so both paths set the same fields.
        /// </summary>
        public SupersededSecurityOnlyUpdatesFilter(IWindsorContainer container) : this(
            container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
            container.Resolve<ISupersedingSecurityUpdatesRepositoryProvider>(),
            container.Resolve<ISecurityOnlyUpdatePatternProvider>(),
            container.Resolve<IPreviewRollupPatternRepositoryProvider>(),
            container.Resolve<IPreviewRollupForDotNetPatternProvider>(),
            container.Resolve<ISecurityOnlyUpdateForDotNetPatternProvider>()
            )
        {
        }

        public SupersededSecurityOnlyUpdatesFilter(IMspLog logger, ISupersedingSecurityUpdatesRepositoryProvider supersedingSecurityUpdatesRepositoryProvider,
            ISecurityOnlyUpdatePatternProvider securityOnlyUpdatePatternProvider, IPreviewRollupPatternRepositoryProvider previewRollupPatternRepositoryProvider,
            IPreviewRollupForDotNetPatternProvider previewRollupForDotNetPatternProvider, ISecurityOnlyUpdateForDotNetPatternProvider securityOnlyUpdateForDotNetPatternProvider)
        {
            _logger = logger;
            _supersedingSecurityUpdatesRepositoryProvider = supersedingSecurityUpdatesRepositoryProvider;
            _securityOnlyUpdatePatternProvider = securityOnlyUpdatePatternProvider;
            _previewRollupPatternRepositoryProvider = previewRollupPatternRepositoryProvider;
            _previewRollupForDotNetPatternProvider = previewRollupForDotNetPatternProvider;
            _securityOnlyUpdateForDotNetPatternProvider = securityOnlyUpdateForDotNetPatternProvider;
        }

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        public string SourceDataProvider { get; set; }

        /// <summary>
        /// Cancellation is checked only here, before any work begins. Once filtering starts, it
        /// runs to the end.
        /// </summary>
        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn("SupersededSecurityOnlyUpdatesFilter.FilterMetadata => cancellation requested. Skipping filtering.");
                return;
            }

            // An empty list also takes this branch, because All returns true when there are no
            // items. In that case nothing is filtered.
            if (metadata.All(x => x.Source != SourceDataProvider))
            {
                _logger.Warn($"SupersededSecurityOnlyUpdatesFilter.FilterMetadata => No any data provided by '{SourceDataProvider}'. Check workflow configuration.");
                return;
            }

            try
            {
                // The tree pass runs first, so the rollup pass only sees rows that the tree pass
                // kept.
                FilterBySupersedingUpdatesTree(metadata);
                FilterByInstalledPreviewRollup(metadata);
            }
            catch (Exception ex)
            {
                // Any exception from either pass is logged with its full text and then rethrown.
                // The caller still sees the failure, and the metadata may already be partly
                // filtered.
                _logger.ErrorFormat("SupersededSecurityOnlyUpdatesFilter.FilterMetadata => filtering failed. " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Here a row counts as a root when it has a Guid, its IsInstalled lookup succeeds, and it
        /// appears in the tree. Rows are not restricted to SourceDataProvider in this pass, either
        /// as roots or as removal targets.
        /// </summary>
        private void FilterBySupersedingUpdatesTree(IList<MetadataRow> metadata)
        {
            // ToDictionary throws if the repository returns two nodes with the same Guid, and that
            // exception reaches FilterMetadata.
            var updateTree = _supersedingSecurityUpdatesRepositoryProvider.GetData().ToDictionary(x => x.Guid);
            var removingGuids = new List<string>();
            foreach (var metadataRow in metadata)
            {
                var guid = metadataRow.GetStringFieldValue("Guid");
                if (guid != null && metadataRow.GetFieldValue("IsInstalled", true))
                {
                    if (updateTree.ContainsKey(guid))
                    {
                        // The root's own Guid is never added, so an installed update is not
                        // removed by its own entry.
                        removingGuids.AddRange(GetSupersededUpdates(updateTree, guid));
                    }
                }
            }

            // The count is the number of collected Guids. It can include repeats, and Guids that
            // match no row.
            _logger.Trace($"{ClassName}.FilterBySupersedingUpdatesTree => Removing {removingGuids.Count} superseded security updates");

            // ToList takes a snapshot before removing anything. Removing rows from the list while
            // the Where query is still enumerating it would throw.
            foreach (var row in metadata.Where(row => ExistsGuidPredicate(row) && removingGuids.Contains((string)row.Fields["Guid"])).ToList())
            {
                WriteAudit(row);
                metadata.Remove(row);
            }

            _logger.Debug("SupersededSecurityOnlyUpdatesFilter.FilterBySupersedingUpdatesTree => Removed superseded security updates: " + string.Join(",", removingGuids));
        }

        /// <summary>
        /// The Windows and .NET rollup checks are independent, and their results are merged into
        /// one removal list. Either check adds nothing when no matching installed rollup is found.
        /// </summary>
        private void FilterByInstalledPreviewRollup(IList<MetadataRow> metadata)
        {
            var removingGuids = new List<string>();

            var lastInstalledPreviewRollupDate = FindLatestInstalledPreviewRollup(metadata);
            if (lastInstalledPreviewRollupDate != null)
            {
                removingGuids.AddRange(FindSecurityOnlyUpdatesSupersededByPreviewRollup(metadata, lastInstalledPreviewRollupDate.Value));
            }

            var lastInstalledPreviewRollupForDotNetDate = FindLatestInstalledPreviewRollupForDotNet(metadata);
            if (lastInstalledPreviewRollupForDotNetDate != null)
            {
                removingGuids.AddRange(FindSecurityOnlyUpdatesForDotNetSupersededByPreviewRollup(metadata, lastInstalledPreviewRollupForDotNetDate.Value));
            }

            _logger.Trace($"{ClassName}.FilterByInstalledPreviewRollup => Removing {removingGuids.Count} Security Only Updates superseded by Preview Rollups");

            // The same snapshot-then-remove approach as the tree pass is used here. The difference
            // is that a failure on one row is caught, so the remaining rows are still processed.
            foreach (var row in metadata.Where(row => ExistsGuidPredicate(row) && removingGuids.Contains((string)row.Fields["Guid"])).ToList())
            {
                try
                {
                    WriteAudit(row);
                    metadata.Remove(row);
                }
                catch (Exception e)
                {
                    // The row identifier is logged at debug level, and the loop moves on to the
                    // next row without rethrowing.
                    var identifier = row.ResolveMetadataRowIdentifier();
                    _logger.DebugFormat("SupersededSecurityOnlyUpdatesFilter.FilterByInstalledPreviewRollup => Error in removing row: " + identifier, e);
                }
            }

            _logger.DebugFormat($"{ClassName}.FilterByInstalledPreviewRollup => Removed updates superseded by Preview Rollups: {{0}}", string.Join(",", removingGuids));
        }

        /// <summary>
        /// Returns the Guids of rows from SourceDataProvider that any security-only pattern dates
        /// on or before the given rollup date.
        /// </summary>
        internal IEnumerable<string> FindSecurityOnlyUpdatesSupersededByPreviewRollup(IList<MetadataRow> metadata, DateTime installedPreviewRollupDate)
        {
            var patterns = _securityOnlyUpdatePatternProvider.GetData();
            var removingGuids = new List<string>();

            foreach (SecurityOnlyUpdatePattern pattern in patterns)
            {
                // Each pattern scans the same source rows and returns pairs of a matched row and
                // its detected date. A null title is passed as an empty string.
                var wantedPropertiesAndDates = pattern.DetectDatesInCollection(
                    metadata.Where(row => row.Source == SourceDataProvider),
                    (row) => row.GetStringFieldValue("Title") ?? string.Empty,
                    this._logger
                    );

                // The comparison is inclusive. An update dated the same day as the rollup is
                // removed, an update dated one month earlier is removed, and one dated a day later
                // is kept.
                removingGuids.AddRange(wantedPropertiesAndDates.Where(t => t.Item2 <= installedPreviewRollupDate).Select(t => t.Item1.GetStringFieldValue("Guid", true)));
            }

            _logger.TraceFormat($"{ClassName}.FindSecurityOnlyUpdatesSupersededByPreviewRollup => Found {{0}} Security Only Updates superseded by Preview Rollup", removingGuids.Count);

            return removingGuids;
        }

        /// <summary>
        /// Only rows whose IsInstalled lookup holds are checked against the preview rollup
        /// patterns. The newest date found by any pattern wins.
        /// </summary>
        internal DateTime? FindLatestInstalledPreviewRollup(IList<MetadataRow> metadata)
        {
            var patterns = _previewRollupPatternRepositoryProvider.GetData();
            // DateTime.MinValue marks that nothing has been found yet, so any real detected date
            // replaces it.
            var latesInstalledPreviewRollup = DateTime.MinValue;

            foreach (PreviewRollupPattern pattern in patterns)
            {
                var updatesDates = pattern.DetectDatesInCollection(
                    metadata.Where(row => row.GetFieldValue("IsInstalled", false)),
                    (row) => row.GetStringFieldValue("Title") ?? string.Empty,
                    this._logger
                    );

                if (updatesDates.Any())
                {
                    // Take one pattern that finds two installed rollups and a second pattern that
                    // finds one rollup newer than both. The result is that newer date from the
                    // second pattern.
                    var latestUpdateDate = updatesDates.Max(x => x.Item2);
                    if (latestUpdateDate > latesInstalledPreviewRollup)
                    {
                        latesInstalledPreviewRollup = latestUpdateDate;
                    }
                }
            }

            // Returning null when the sentinel is still set tells the caller to skip the matching
            // security-only lookup entirely.
            return latesInstalledPreviewRollup != DateTime.MinValue ? latesInstalledPreviewRollup : (DateTime?)null;
        }

        /// <summary>
        /// Works like FindLatestInstalledPreviewRollup, but uses the .NET rollup patterns. Here
        /// true is passed to the IsInstalled lookup instead of false.
        /// </summary>
        internal DateTime? FindLatestInstalledPreviewRollupForDotNet(IList<MetadataRow> metadata)
        {
            var patterns = _previewRollupForDotNetPatternProvider.GetData();
            var latesInstalledPreviewRollup = DateTime.MinValue;

            foreach (PreviewRollupForDotNetPattern pattern in patterns)
            {
                var updatesDates = pattern.DetectDatesInCollection(
                    metadata.Where(row => row.GetFieldValue("IsInstalled", true)),
                    (row) => row.GetStringFieldValue("Title") ?? string.Empty,
                    this._logger
                    );

                if (updatesDates.Any())
                {
                    var latestUpdateDate = updatesDates.Max(x => x.Item2);
                    if (latestUpdateDate > latesInstalledPreviewRollup)
                    {
                        latesInstalledPreviewRollup = latestUpdateDate;
                    }
                }
            }

            return latesInstalledPreviewRollup != DateTime.MinValue ? latesInstalledPreviewRollup : (DateTime?)null;
        }

        /// <summary>
        /// Works like the Windows method above, but uses the .NET security-only patterns. It
        /// compares dates against the .NET rollup date, and the comparison is inclusive in the same
        /// way.
        /// </summary>
        internal IEnumerable<string> FindSecurityOnlyUpdatesForDotNetSupersededByPreviewRollup(IList<MetadataRow> metadata, DateTime installedPreviewRollupForDotNetDate)
        {
            var patterns = _securityOnlyUpdateForDotNetPatternProvider.GetData();
            var removingGuids = new List<string>();

            foreach (SecurityOnlyUpdateForDotNetPattern pattern in patterns)
            {
                var wantedPropertiesAndDates = pattern.DetectDatesInCollection(
                    metadata.Where(row => row.Source == SourceDataProvider),
                    (row) => row.GetStringFieldValue("Title") ?? string.Empty,
                    this._logger
                    );
                removingGuids.AddRange(wantedPropertiesAndDates.Where(t => t.Item2 <= installedPreviewRollupForDotNetDate).Select(t => t.Item1.GetStringFieldValue("Guid", true)));
            }

            _logger.TraceFormat("SupersededSecurityOnlyUpdatesFilter.FindSecurityOnlyUpdatesForDotNetSupersededByPreviewRollup =>  Found {0} Security Only Updates for .NET superseded by Preview Rollup", removingGuids.Count);

            return removingGuids;
        }

        /// <summary>
        /// Returns every Guid reachable below the root, but not the root itself. For A superseding
        /// B, where B supersedes C and C has no node of its own, the result is C then B.
        /// </summary>
        internal IEnumerable<string> GetSupersededUpdates(Dictionary<string, SupersedingUpdateNode> tree, string rootGuid)
        {
            // A null root or a root missing from the tree yields nothing, so unknown installed
            // updates remove no rows.
            if (rootGuid == null || !tree.ContainsKey(rootGuid))
            {
                return Enumerable.Empty<string>();
            }

            var guids = new List<string>();

            foreach (var child in tree[rootGuid].SupersededUpdates)
            {
                guids.AddRange(GetChildGuids(tree, child.Guid));
            }

            return guids;
        }

        /// <summary>
        /// Walks depth first and lists descendants before the node itself. If two branches share a
        /// node, that Guid can appear more than once in the combined result.
        /// </summary>
        private IEnumerable<string> GetChildGuids(Dictionary<string, SupersedingUpdateNode> tree, string nodeGuid)
        {
            if (nodeGuid == null)
            {
                return Enumerable.Empty<string>();
            }

            if (!tree.ContainsKey(nodeGuid))
            {
                // A Guid with no node of its own is a leaf, and the result is just that Guid.
                return new List<string> { nodeGuid };
            }

            var guids = new List<string>();

            foreach (var child in tree[nodeGuid].SupersededUpdates)
            {
                guids.AddRange(GetChildGuids(tree, child.Guid));
            }

            // This stops the node from being added a second time if its own Guid already came back
            // from one of its descendants.
            if (!guids.Contains(nodeGuid))
            {
                guids.Add(nodeGuid);
            }

            return guids;
        }

        /// <summary>
        /// Logs the filter's configured Name, the row identifier (preferring its Guid) and the row
        /// title for each removed row.
        /// </summary>
        private void WriteAudit(MetadataRow row)
        {
            this._logger.Audit($"[{Name}] Removing superseded Security Only Update [{row.ResolveMetadataRowIdentifierPreferGuid()}] {row.GetStringFieldValue(MetadataRowFieldName.Title)}");
        }
    }
}
