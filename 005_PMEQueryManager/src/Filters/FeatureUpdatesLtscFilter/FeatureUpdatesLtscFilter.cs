/*
 * Workflow filter that runs only on devices whose registry ProductName mentions LTSB or LTSC. On
 * those devices it removes rows produced by the data provider named in
 * FuAggregatorOutputDataProviderType, unless a row is marked as found by WUA.
 * FuAggregatorOutputDataProviderType must be set before FilterMetadata runs on such a device,
 * because it is dereferenced there. The metadata list is changed in place, and each removal is
 * logged and audited.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Filters.FeatureUpdatesLtscFilter
{
    [WorkflowElement("FeatureUpdatesLtscFilter")]
    internal class FeatureUpdatesLtscFilter : IFilter, IWorkflowElement
    {
        private readonly IMspLog _logger;
        private readonly string _className;
        private readonly IRegistryEntryUtils _registryEntryUtils;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        public string FuAggregatorOutputDataProviderType { get; set; }

        /// <summary>
        /// Resolves the logger and the registry helper from the container and delegates to the
        /// explicit constructor.
        /// </summary>
        public FeatureUpdatesLtscFilter(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), container.Resolve<IRegistryEntryUtils>())
        {
        }

        public FeatureUpdatesLtscFilter(IMspLog logger, IRegistryEntryUtils registryEntryUtils)
        {
            _className = GetType().Name;
            _logger = logger;
            _registryEntryUtils = registryEntryUtils;
        }

        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn(_className + ".FilterMetadata => cancellation requested. Skipping filtering.");
                return;
            }

            if (!IsLtscDevice())
            {
                _logger.Debug(_className + ".FilterMetadata => Not LTSC device. Skipping filtering.");
                return;
            }

            _logger.Trace(_className + ".FilterMetadata => Detected LTSC device, applying filter.");
            // A row is removed when its DataProviderType equals the aggregator type and FoundByWua
            // is missing or parses to false. For example, "True" keeps the row, while "False" or
            // no field removes it. A FoundByWua value that is not "True" or "False" makes
            // bool.Parse throw, and there is no catch here. ToList takes a snapshot, so removing
            // rows inside the loop does not disturb the enumeration.
            foreach (var wuaFeatureUpdate in metadata.Where(m =>
                m.Fields.ContainsKey(MetadataRowFieldName.DataProviderType) &&
                FuAggregatorOutputDataProviderType.Equals((string)m.Fields[MetadataRowFieldName.DataProviderType])
                && (!m.Fields.ContainsKey(MetadataRowFieldName.FoundByWua) || bool.Parse((string)m.Fields[MetadataRowFieldName.FoundByWua]) != true)).ToList())
            {
                string message = $"Removing patch [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(wuaFeatureUpdate)}] {MetadataRowUtilities.GetStringFieldValue(wuaFeatureUpdate, MetadataRowFieldName.Title, false)} because it is not expected for LTSC device";
                _logger.Debug($"{_className}.FilterMetadata() => {message}");
                _logger.Audit($"[{Name}] {message}");
                metadata.Remove(wuaFeatureUpdate);
            }
        }

        private bool IsLtscDevice()
        {
            // Reads ProductName from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
            var productNameRegistryReference = new RegistryEntry(RegistryEntryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            var prodName = _registryEntryUtils.GetData(productNameRegistryReference) as string;
            if (!string.IsNullOrEmpty(prodName))
            {
                // The match ignores case, so "Windows 10 Enterprise LTSC" or "…LTSB…" counts as
                // LTSC.
                if (prodName.ToLower().Contains(@"ltsb") || prodName.ToLower().Contains(@"ltsc"))
                {
                    _logger.Debug($"{_className}.IsLtscDevice => detected LTSC device from ProductName: {prodName}");
                    return true;
                }
            }

            // A missing, empty or non-string ProductName counts as not LTSC, so the filter leaves
            // the list unchanged.
            return false;
        }
    }
}
