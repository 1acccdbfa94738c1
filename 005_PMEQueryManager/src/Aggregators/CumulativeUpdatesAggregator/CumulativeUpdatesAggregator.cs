/*
 * Merges duplicate cumulative update rows between two sources. For each primary row, it looks for
 * a secondary row with the same title or KB, skipping secondary rows with a null title and
 * secondary feature updates. On a match, the primary row is marked FoundByWua and takes the
 * secondary row's Guid, and the secondary row is queued for removal. The queued rows are then
 * audited and removed from the shared metadata list. Nothing happens if cancellation was requested
 * or CumulativeUpdatesEnabled is off in the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Core;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.QueryManager.WorkflowConfiguration;
using ContractMetadataRowFieldName = PME.Contracts.QueryManager.MetadataRowFieldName;

namespace PME.QueryManager.Aggregators.CumulativeUpdatesAggregator
{
   [WorkflowElement("CumulativeUpdatesAggregator")]
   class CumulativeUpdatesAggregator : RemoveAggregator
   {
      private const string ClassName = "CumulativeUpdatesAggregator";

      private readonly IPmeConfigProvider _pmeConfigProvider;

      /// <summary>
      /// Kept as a string because IsFeatureUpdate compares it with the ToString of a row's category
      /// value, so it matches whether that value is a Guid or a string.
      /// </summary>
      private readonly string _featureUpdatesCategoryGuid = WindowsUpdateCategory.GetByCode(WindowsUpdateCategoryCode.FeatureUpdates).Guid.ToString();

      /// <summary>
      /// Resolves the query manager logger and the config provider from the container, then chains
      /// to the main constructor.
      /// </summary>
      public CumulativeUpdatesAggregator(IWindsorContainer container)
             : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), container.Resolve<IPmeConfigProvider>())
      {
      }

      public CumulativeUpdatesAggregator(IMspLog logger, IPmeConfigProvider pmeConfigProvider) : base(logger)
      {
         _pmeConfigProvider = pmeConfigProvider;
      }

      public override void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata)
      {
         // Throws only when both Primary and Secondary are empty or "*"; one concrete side is
         // enough to proceed.
         if (string.IsNullOrEmpty(Primary) || Primary == "*")
         {
            if (string.IsNullOrEmpty(Secondary) || Secondary == "*")
            {
               throw new ArgumentException();
            }
         }

         // Cancellation is checked once here; the matching loop below does not check it again.
         if (cancellationToken.IsCancellationRequested)
         {
            _logger.Warn($"{nameof(CumulativeUpdatesAggregator)}.Aggregate => cancellation requested. Returning empty data.");
            return;
         }

         // The provider is asked on every Aggregate call, so the list is left untouched whenever
         // the flag reads false.
         if (!_pmeConfigProvider.ReadConfiguration().CumulativeUpdatesEnabled)
         {
            _logger.Info($"{ClassName}.Aggregate() => 'Cumulative Updates' feature is disabled.");
            return;
         }

         var toRemove = new List<MetadataRow>();

         var primaryRows = GetPrimaryMetadata(metadata);

         // GetRowTitle gives null for a non-string or null Title, so this filter keeps the
         // matching lambda's GetRowTitle(x).Equals from being called on null. Rows with no Title
         // key give "" and stay.
         var secondaryRows = GetSecondaryMetadata(metadata)
                                   .Where(x => GetRowTitle(x) != null)
                                   .Where(x => !IsFeatureUpdate(x))
                                   .ToList();

         foreach (var primaryRow in primaryRows)
         {
            var primaryTitle = GetRowTitle(primaryRow);

            // Null when the Kb value is not a string, "" when the key is absent; either way the KB
            // branch of the match below is skipped.
            var primaryKb = GetRowKb(primaryRow);

            // Matches on the same non-empty title or, when the primary has a KB, the same KB. A
            // secondary row with no KB, or a KB that is not a string, never equals a non-empty
            // KB. One secondary row can match several primaries and is then queued more than once.
            var secondaryRow = secondaryRows.FirstOrDefault(x => !string.IsNullOrEmpty(primaryTitle) && GetRowTitle(x).Equals(primaryTitle) ||
                                                                 !string.IsNullOrEmpty(primaryKb) && primaryKb.Equals(GetRowKb(x)));

            if (secondaryRow == null)
            {
               continue;
            }

            // Stored as the string "true", not a boolean.
            primaryRow.Fields[ContractMetadataRowFieldName.FoundByWua] = "true";

            primaryRow.Fields[ContractMetadataRowFieldName.Guid] = secondaryRow.Fields[ContractMetadataRowFieldName.Guid];

            toRemove.Add(secondaryRow);
         }

         if (toRemove.Any())
         {
            _logger.Debug($"{ClassName}.Aggregate => removing {toRemove.Count} updates by aggregator [{Name}]");

            // A row queued for several primaries is audited once for each time it was queued.
            foreach (var row in toRemove)
            {
               WriteAudit(row);

               metadata.Remove(row);
            }
         }
      }

      /// <summary>
      /// Returns "" for a missing Title key and null for a value that is not a string, which the
      /// caller's filter depends on.
      /// </summary>
      private string GetRowTitle(MetadataRow row)
      {
         if (!row.Fields.ContainsKey(ContractMetadataRowFieldName.Title))
         {
            return string.Empty;
         }

         return row.Fields[ContractMetadataRowFieldName.Title] as string;
      }

      private string GetRowKb(MetadataRow row)
      {
         if (!row.Fields.ContainsKey(ContractMetadataRowFieldName.Kb))
         {
            return string.Empty;
         }

         return row.Fields[ContractMetadataRowFieldName.Kb] as string;
      }

      private bool IsFeatureUpdate(MetadataRow row)
      {
         return row.Fields.ContainsKey(ContractMetadataRowFieldName.UpdateCategoryGuid)
                && row.Fields[ContractMetadataRowFieldName.UpdateCategoryGuid] != null
                && row.Fields[ContractMetadataRowFieldName.UpdateCategoryGuid].ToString() == _featureUpdatesCategoryGuid;
      }

      /// <summary>
      /// Exceptions, such as one from reading the row's Guid, are caught and logged so the removal
      /// loop still goes on.
      /// </summary>
      private void WriteAudit(MetadataRow row)
      {
         try
         {
            _logger
                  .Audit($"[{Name}] Aggregating update [{row.Fields[ContractMetadataRowFieldName.Guid]}]: " +
                         $"keep row from [{Primary}], remove row from [{Secondary}]");
         }
         catch (Exception ex)
         {
            _logger.Error($"{ClassName}.WriteAudit => Error. {ex}", ex);
            _logger.Audit("Error, audit can be incomplete.");
         }
      }
   }
}
