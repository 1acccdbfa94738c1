/*
 * Removes rows whose Kb field matches a patch directive that applies to this device.
 * FilterMetadata loads directives from the provider and keeps those whose architecture and product
 * GUID are empty or equal to the device's. It then deletes each metadata row whose Kb equals a
 * kept directive's Kbid, writing debug and audit lines per removal. If loading fails, the error is
 * logged and metadata is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.Core.WsusProductsLookup;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Filters.PatchDirectivesFilter
{
    [WorkflowElement("PatchDirectivesFilter")]
    public class PatchDirectivesFilter : IFilter
    {
        private readonly IMspLogT<MspLogTypePmeQueryManager> _logger;
        private readonly string _className;
        private readonly IFilterPatchDirectiveProvider _filterPatchDirectiveProvider;
        protected readonly IOsUtility _osUtility;
        private readonly IWsusProductsLookup _wsusProductsLookup;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        public PatchDirectivesFilter(IWindsorContainer container)
        {
            _className = this.GetType().Name;

            // Resolve/Inject all dependencies 
            _logger = container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>();
            _osUtility = container.Resolve<IOsUtility>();
            _wsusProductsLookup = container.Resolve<IWsusProductsLookup>();
            _filterPatchDirectiveProvider =
                container.Resolve<IFilterPatchDirectiveProvider>();
        }

        /// <summary>
        /// Filter patches from given metadata
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="metadata"></param>
        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            _logger.Debug($"Enter >>> {_className}.FilterMetadata()");

            IEnumerable<FilterPatchDirective> data = null;

            try
            {
                // Any exception from the provider is logged and leaves data null, which skips all
                // filtering below.
                data = _filterPatchDirectiveProvider.GetData();
            }
            catch (Exception e)
            {
                _logger.Error($"{_className}.PatchDirectivesFilter => get data from FilterPatchDirectiveProvider failed.", e);
            }

            if (data != null)
            {
                _logger.Debug($"Applying {data.Count()} patch directive filter(s):");
                foreach (FilterPatchDirective pd in data)
                {
                    _logger.Debug($"    KB: \"{pd.Kbid}\", Architecture: \"{pd.Architecture}\", ProductGuid: \"{pd.ProductGuid}\"");
                }

                string architecture = _osUtility.GetArchitecture();
                Guid? guid = _wsusProductsLookup.GetDeviceProductId();
                string deviceProductGuid = guid?.ToString();

                // An empty Architecture or ProductGuid works as a wildcard; otherwise == compares
                // exactly and case-sensitively against the lowercase, hyphenated text of
                // Guid.ToString. Example: if GetArchitecture returns A, directives with empty
                // Architecture or Architecture A apply, others do not. With a null device product
                // ID only directives with empty ProductGuid apply.
                List<string> kbs = data
                    .Where(x => (string.IsNullOrEmpty(x.Architecture) || x.Architecture == architecture) &&
                                (string.IsNullOrEmpty(x.ProductGuid) || x.ProductGuid == deviceProductGuid))
                    .Select(x => x.Kbid).ToList();

                // kbs is viewed as IEnumerable<object> so Contains can take the field's object
                // value; equality falls to object.Equals, so only a string Kb field with identical
                // text matches. ToList copies the matches first so removing from metadata does not
                // disturb the enumeration.
                if (kbs.Any())
                {
                    // Remove the entries based on attribute name and values
                    metadata
                        .Where(item => item.Fields.ContainsKey(MetadataRowFieldName.Kb) && ((IEnumerable<object>)kbs).Contains(item.Fields[MetadataRowFieldName.Kb]))
                        .ToList()
                        .ForEach(row =>
                        {
                            _logger.Debug($"{_className}.FilterMetadata() => removing entry {GetRowFields(row)}");
                            WriteAudit(row);
                            metadata.Remove(row);
                        });
                }
            }
        }

        private static string GetRowFields(MetadataRow row)
        {
            string ret = string.Empty;
            if (row.Fields != null && row.Fields.Count > 0)
                ret = row.Fields
                    .Select(f => $"{f.Key}: {f.Value}")
                    .Aggregate((a, b) => a + ", " + b);
            return ret;
        }

        /// <summary>
        /// The audit line holds the filter Name, the row identifier with Guid preferred, and the
        /// row's Title.
        /// </summary>
        private void WriteAudit(MetadataRow row)
        {
            _logger.Audit(
                $"[{Name}] " +
                $"Removing patch [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(row)}] " +
                $"{MetadataRowUtilities.GetStringFieldValue(row, MetadataRowFieldName.Title, false)}");
        }
    }
}
