/*
 * Removes rows that another row in the same metadata marks as superseded. GetSupersededUpdates
 * first reads every row's SupersededUpdateIDs list into a map from superseded GUID to descriptions
 * of the rows that supersede it. RemoveSupersededUpdates then deletes rows whose Guid is a key in
 * that map, unless their Source is in the excluded-provider list. The map is built from all rows,
 * so a row from an excluded provider can still cause other rows to be removed.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace PME.QueryManager.Filters.SupersededUpdatesFilter
{
    [WorkflowElement("SupersededUpdatesFilter")]
    public class SupersededUpdatesFilter : IFilter
    {
        private readonly IMspLogT<MspLogTypePmeQueryManager> _logger;
        private readonly string _className;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Comma-separated Source names whose rows are never removed. Entries are not trimmed, so
        /// "A, B" yields " B", which does not match "B"; comparison is exact and case-sensitive.
        /// </summary>
        public string ExcludedDataProviders { get; set; }

        /// <summary>
        /// Resolves only the logger from the container and hands it to the other constructor, so
        /// both paths end in the same state.
        /// </summary>
        public SupersededUpdatesFilter(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>())
        {
        }

        public SupersededUpdatesFilter(IMspLogT<MspLogTypePmeQueryManager> logger)
        {
            _logger = logger;

            _className = this.GetType().Name;
        }

        /// <summary>
        /// Filter superseded updates from given metadata
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="metadata"></param>
        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            _logger.Debug($"Enter >>> {_className}.FilterMetadata()");

            // The map must be complete before removal starts, since a superseding row may come
            // after the row it supersedes.
            Dictionary<string, string> supersededUpdates = GetSupersededUpdates(metadata);
            RemoveSupersededUpdates(metadata, supersededUpdates);

            _logger.Debug($"Exit  <<< {_className}.FilterMetadata()");
        }

        /// <summary>
        /// From the given metadata, removes all updates that have been superseded.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <param name="supersededUpdates">The superseded updates.</param>
        private void RemoveSupersededUpdates(IList<MetadataRow> metadata, Dictionary<string, string> supersededUpdates)
        {
            List<string> excludedDataProvider = string.IsNullOrEmpty(ExcludedDataProviders) ? new List<string>() : ExcludedDataProviders.Split(',').ToList();

            // Walks backwards so RemoveAt does not shift the indices still to be visited.
            for (int ii = metadata.Count - 1; ii >= 0; ii--)
            {
                MetadataRow row = metadata[ii];
                // The Guid value is cast to string, so it must be a string when present. The map
                // lookup is case-sensitive, so the Guid must match a superseded ID's text exactly.
                if (!excludedDataProvider.Contains(row.Source) && row.Fields.ContainsKey(MetadataRowFieldName.Guid) && row.Fields[MetadataRowFieldName.Guid] != null &&
                    !string.IsNullOrWhiteSpace((string) row.Fields[MetadataRowFieldName.Guid]) &&
                    supersededUpdates.ContainsKey((string) row.Fields[MetadataRowFieldName.Guid]))
                {
                    _logger.Debug($"{_className}.FilterMetadata() => removing entry {GetRowDescription(row)}");
                    _logger.Debug($"{_className}.FilterMetadata()       because it was superseded by {supersededUpdates[(string)row.Fields[MetadataRowFieldName.Guid]]}");
                    WriteAudit(row);
                    metadata.RemoveAt(ii);
                }
            }
        }

        /// <summary>
        /// In the given metadata, finds all updates that have been superseded.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <returns></returns>
        private Dictionary<string, string> GetSupersededUpdates(IList<MetadataRow> metadata)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (MetadataRow row in metadata)
            {
                if (row.Fields.ContainsKey(MetadataRowFieldName.SupersededUpdateIDs))
                {
                    // Only an IList<string> value is read; any other type becomes null through as
                    // and the row adds nothing. Blank IDs are skipped below.
                    IList<string> supersededUpdateGuids = row.Fields[MetadataRowFieldName.SupersededUpdateIDs] as IList<string>;
                    if (supersededUpdateGuids != null)
                    {
                        foreach (string supersededUpdateGuid in supersededUpdateGuids)
                        {
                            if (!string.IsNullOrWhiteSpace(supersededUpdateGuid))
                            {
                                // Several superseding rows are joined into one string. Example:
                                // row X lists g1 and g2, row Y lists g1; the map gets g1 → "descX,
                                // descY" and g2 → "descX".
                                if (result.ContainsKey(supersededUpdateGuid))
                                {
                                    result[supersededUpdateGuid] += ", " + GetRowDescription(row);
                                }
                                else
                                {
                                    result.Add(supersededUpdateGuid, GetRowDescription(row));
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Builds "Name: value" pairs for Title, IsInstalled, DataProviderType, Guid and Kb in that
        /// fixed order, skipping absent keys. separator starts empty so the first pair has no
        /// leading comma; a row with none of these keys gives an empty string.
        /// </summary>
        private static string GetRowDescription(MetadataRow row)
        {
            StringBuilder sb = new StringBuilder();
            string separator = string.Empty;

            if (row.Fields.ContainsKey(MetadataRowFieldName.Title))
            {
                sb.Append(string.Format("{0}{1}: {2}", separator, MetadataRowFieldName.Title, row.Fields[MetadataRowFieldName.Title]));
                separator = ", ";
            }

            if (row.Fields.ContainsKey(MetadataRowFieldName.IsInstalled))
            {
                sb.Append(string.Format("{0}{1}: {2}", separator, MetadataRowFieldName.IsInstalled, row.Fields[MetadataRowFieldName.IsInstalled]));
                separator = ", ";
            }

            if (row.Fields.ContainsKey(MetadataRowFieldName.DataProviderType))
            {
                sb.Append(string.Format("{0}{1}: {2}", separator, MetadataRowFieldName.DataProviderType, row.Fields[MetadataRowFieldName.DataProviderType]));
                separator = ", ";
            }

            if (row.Fields.ContainsKey(MetadataRowFieldName.Guid))
            {
                sb.Append(string.Format("{0}{1}: {2}", separator, MetadataRowFieldName.Guid, row.Fields[MetadataRowFieldName.Guid]));
                separator = ", ";
            }

            if (row.Fields.ContainsKey(MetadataRowFieldName.Kb))
            {
                sb.Append(string.Format("{0}{1}: {2}", separator, MetadataRowFieldName.Kb, row.Fields[MetadataRowFieldName.Kb]));
                separator = ", ";
            }

            return sb.ToString();
        }

        /// <summary>
        /// The audit line holds the filter Name, the row identifier with Guid preferred, and the
        /// Title, worded as a superseded update.
        /// </summary>
        private void WriteAudit(MetadataRow row)
        {
            _logger.Audit(
                $"[{Name}] " +
                $"Removing superseded update [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(row)}] " +
                $"{MetadataRowUtilities.GetStringFieldValue(row, MetadataRowFieldName.Title, false)}");
        }
    }
}
