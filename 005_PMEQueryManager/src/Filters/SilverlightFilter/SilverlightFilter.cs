/*
 * Workflow filter that removes every row whose title contains "Silverlight" when neither the
 * native nor the WOW6432Node Silverlight registry key exists under HKLM. If either key exists, the
 * list is left unchanged. The list is changed in place, and each removal is logged and audited.
 * This filter has no try block, so registry or lookup exceptions leave FilterMetadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Filters.SilverlightFilter
{
    [WorkflowElement("SilverlightFilter")]
    internal class SilverlightFilter : IFilter, IWorkflowElement
    {
        private readonly IMspLog _logger;
        private readonly string _className;
        private readonly IRegistryEntryUtils _registryEntryUtils;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        public SilverlightFilter(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), container.Resolve<IRegistryEntryUtils>())
        {
        }

        public SilverlightFilter(IMspLog logger, IRegistryEntryUtils registryEntryUtils)
        {
            _className = GetType().Name;
            _logger = logger;
            _registryEntryUtils = registryEntryUtils;
        }

        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            _logger.Debug($"{_className}.FilterMetadata => Beginning Silverlight Filtering");

            // The two keys cover the native registry view and the 32-bit view on 64-bit Windows.
            RegistryEntry re64 = new RegistryEntry(RegistryEntryHive.LocalMachine, "SOFTWARE\\Microsoft\\Silverlight");
            RegistryEntry re32 = new RegistryEntry(RegistryEntryHive.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Silverlight");

            if (_registryEntryUtils.SubKeyExists(re64) || _registryEntryUtils.SubKeyExists(re32))
            {
                _logger.Debug($"{_className}.FilterMetadata => Silverlight is installed no further filtering required");
                return;
            }

            // The title match is case-sensitive: "Microsoft Silverlight" matches, but a lower-case
            // "silverlight" would not. ToList snapshots the matches so that the rows can be
            // removed while looping.
            foreach (var slUpdate in metadata.Where(m =>
                m.Fields.ContainsKey(MetadataRowFieldName.Title)
                && m.Fields[MetadataRowFieldName.Title] != null
                && m.Fields[MetadataRowFieldName.Title].ToString().Contains("Silverlight")).ToList())
            {
                string message = $"Removing patch [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(slUpdate)}] {MetadataRowUtilities.GetStringFieldValue(slUpdate, MetadataRowFieldName.Title, false)} because Silverlight is not installed on device";
                _logger.Debug($"{_className}.FilterMetadata() => {message}");
                _logger.Audit($"[{Name}] {message}");
                metadata.Remove(slUpdate);
            }
        }
    }
}
