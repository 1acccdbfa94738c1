/*
 * Reduces feature update rows to at most three, one per release id parsed from the title, keeping
 * the highest ids in WindowsReleaseId ordering. Kept rows are marked deployable and relabelled
 * with OutputDataProviderType. The other rows from FeatureUpdatesDataProviderType are removed with
 * an audit entry. If a WUA row in the feature updates category exists, its FoundByWua value is
 * copied to the kept row with the same release id, and the WUA row itself is removed. With
 * FeatureUpdatesFeatureEnabled false, only that matching row survives, or none if WUA reported
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core;
using PME.Core.Logging;
using PME.QueryManager.DataProviders.WuaDataProvider;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators.FeatureUpdatesAggregator
{
   [WorkflowElement("FeatureUpdatesAggregator")]
   class FeatureUpdatesAggregator : IAggregator
   {
      private const string ClassName = "FeatureUpdatesAggregator";
      private readonly IMspLog _logger;

      public string Primary { get; set; }
      public string Secondary { get; set; }
      public List<string> Mapping { get; set; }
      public string Name { get; set; }
      public bool Enabled { get; set; }
      public int Priority { get; set; }

      public string FeatureUpdatesDataProviderType { get; set; }
      public string WuaDataProviderType { get; set; }
      public string OutputDataProviderType { get; set; }

      public bool FeatureUpdatesFeatureEnabled { get; set; } = true;
      /// <summary>
      /// Compared as a Guid, so a WUA row whose category value is stored as a string never matches.
      /// </summary>
      private readonly Guid UpgradesCategoryGuid;

      public FeatureUpdatesAggregator(IWindsorContainer container)
             : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>())
      {
      }

      public FeatureUpdatesAggregator(IMspLog logger)
      {
         UpgradesCategoryGuid = WindowsUpdateCategory.GetByCode(WindowsUpdateCategoryCode.FeatureUpdates).Guid;
         _logger = logger;
      }

      public void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata)
      {
         const int MaxFuToKeep = 3;

         if (cancellationToken.IsCancellationRequested)
         {
            _logger.Warn("FeatureUpdatesAggregator.Aggregate => cancellation requested. Skipping aggregation");
            return;
         }

         var featureUpdatesRows = metadata
                                         .Where(m => m.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.DataProviderType] as string == FeatureUpdatesDataProviderType)
                                         .ToList();

         // Returns before the WUA row is looked up, so a WUA feature update stays in the list when
         // no rows came from FeatureUpdatesDataProviderType.
         if (!featureUpdatesRows.Any())
         {
            return;
         }

         // Only the first such WUA row is used; any further WUA feature update rows are neither
         // merged nor removed.
         var wuaFeatureUpdate = metadata
                                         .FirstOrDefault(m => m.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.DataProviderType] as string == WuaDataProviderType
                                                              && m.Fields.ContainsKey(PME.Contracts.QueryManager.MetadataRowFieldName.UpdateCategoryGuid)
                                                              && m.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.UpdateCategoryGuid] != null
                                                              && m.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.UpdateCategoryGuid] is Guid
                                                              && (Guid) m.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.UpdateCategoryGuid] == UpgradesCategoryGuid);

         // One row per release id: of rows that resolve to the same id, including titles with no
         // match, which all give an empty id, the first is kept and the others are removed.
         var toKeep = featureUpdatesRows.GroupBy(m => new WindowsReleaseId(ResolveReleaseId(m))).ToDictionary(g => g.Key, g => g.First());

         // A WUA title with no recognisable version still gives a non-null id built from the empty
         // string.
         var wuaReleaseId = wuaFeatureUpdate == null ? null : new WindowsReleaseId(ResolveReleaseId(wuaFeatureUpdate));

         // Preserve "FoundByWua" mark
         if (wuaReleaseId != null)
         {
            var wuaFeatureUpdateSis = toKeep.Where(x => x.Key == wuaReleaseId)
                                            .Select(x => x.Value)
                                            .FirstOrDefault();

            // The mark is copied only if the WUA row carries a FoundByWua key; the value is taken
            // as it is.
            if (wuaFeatureUpdateSis != null && wuaFeatureUpdate.Fields.ContainsKey(PME.Contracts.QueryManager.MetadataRowFieldName.FoundByWua))
            {
               wuaFeatureUpdateSis.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.FoundByWua] = wuaFeatureUpdate.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.FoundByWua];
            }
         }

         // Remove all sis feature updates if feature is disabled, except WUA feature update - not to break recommendations.
         // This can happen if previous WUA FU is newer, and it was reported by WUA
         if (!FeatureUpdatesFeatureEnabled)
         {
            if (wuaReleaseId != null)
            {
               _logger.Info("FeatureUpdatesAggregator.Aggregate => Feature is disabled (config key 'FeatureUpdatesFeatureEnabled')."
                            + $" Removing all SIS Feature Updates except WUA FU ({wuaReleaseId})");
               // Rebuilds the dictionary by re-resolving each remaining row's release id, which
               // yields the same keys the grouping produced.
               toKeep = toKeep.Where(x => x.Key == wuaReleaseId)
                              .Select(x => x.Value)
                              .ToDictionary(x => new WindowsReleaseId(ResolveReleaseId(x)));
            }
            else
            {
               _logger.Info("FeatureUpdatesAggregator.Aggregate => Feature is disabled (config key 'FeatureUpdatesFeatureEnabled'). Removing all SIS Feature Updates");
               toKeep = new Dictionary<WindowsReleaseId, MetadataRow>();
            }
         }

         // Example: rows with four distinct release ids keep the three that sort highest; the
         // fourth is removed below.
         var keep = toKeep
                           .OrderByDescending(k => k.Key)
                           .Take(MaxFuToKeep)
                           .Select(x => x.Value)
                           .ToList();

         foreach (var fu in keep)
         {
            var guid = MetadataRowUtilities.GetStringFieldValue(fu, PME.Contracts.QueryManager.MetadataRowFieldName.Guid, false);
            var title = MetadataRowUtilities.GetStringFieldValue(fu, PME.Contracts.QueryManager.MetadataRowFieldName.Title, false);

            _logger.Debug($"FeatureUpdatesAggregator.Aggregate => \tKeep: [{guid}] {title}");

            fu.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.IsDeployable] = true;
            // Relabelling happens after the source rows were collected, so the removal step below
            // still works from the original featureUpdatesRows list.
            fu.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.DataProviderType] = OutputDataProviderType;
         }

         // Every source row not in keep is removed, including the duplicates dropped by the
         // grouping.
         var forRemovals = featureUpdatesRows.Where(x => !keep.Contains(x)).ToList();
         RemoveRows(metadata, forRemovals);

         // If WUA reports FU, remove it and keep FUs from SIS (such FU data is more precise though)
         if (wuaFeatureUpdate != null)
         {
            // The resolved version is used only for the log line below.
            var patchProductVersion = ResolveReleaseId(wuaFeatureUpdate);

            _logger.Debug($"FeatureUpdatesAggregator.Aggregate => Feature Update reported by WUA: {patchProductVersion}. Removing WUA record, replacing by Feature Update(s) from SIS");

            RemoveRows(metadata, new List<MetadataRow> { wuaFeatureUpdate });

         }
      }

      /// <summary>
      /// Takes the release id that follows "version " in the title, or "" when there is no match. A
      /// null title is treated as empty, while a non-string title makes the cast throw.
      /// </summary>
      private string ResolveReleaseId(MetadataRow patch)
         => Regex.Match((string) patch.Fields[PME.Contracts.QueryManager.MetadataRowFieldName.Title] ?? string.Empty, WindowsReleaseId.BuildRegexPattern("(?<=version )RELEASE_ID_PATTERN", "RELEASE_ID_PATTERN")).Value;

      /// <summary>
      /// Each row is written to the audit and debug logs before being removed from the shared list.
      /// </summary>
      private void RemoveRows(IList<MetadataRow> metadata, IEnumerable<MetadataRow> forRemovals)
      {
         foreach (var row in forRemovals)
         {
            var guid = MetadataRowUtilities.GetStringFieldValue(row, PME.Contracts.QueryManager.MetadataRowFieldName.Guid, false);
            var title = MetadataRowUtilities.GetStringFieldValue(row, PME.Contracts.QueryManager.MetadataRowFieldName.Title, false);

            _logger.Audit($"[{Name}] Removing [{guid}] {title}, DataProvider: [{row.Source}]");
            _logger.Debug($"FeatureUpdatesAggregator.RemoveRows => Removing [{guid}] {title}, DataProvider: [{row.Source}]");

            metadata.Remove(row);
         }
      }
   }
}
