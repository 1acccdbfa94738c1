/*
 * Reads installed Windows updates through WMI using Core.Wmi.QfeSearcher and copies each one into
 * a WmiMetadataRow. An update category is attached to each row by matching its text.
 * DataProvidersManager later turns these rows into field dictionaries by reading the row
 * properties through reflection.
 */
using System;
using System.Collections.Generic;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Core.Logging;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.DataProviders.WmiDataProvider
{
    [WorkflowElement("WmiDataProvider")]
    internal class WmiDataProvider : IDataProvider
    {
        private readonly IMspLog _logger;
        private readonly Contracts.Wmi.IManagementObjectSearcherProxy _managementObjectSearcherProxy;

        private const string FullClassName = "PME.QueryManager.DataProviders.WmiDataProvider.WmiDataProvider";

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        
        public WmiDataProvider(IWindsorContainer container) :
            this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<Contracts.Wmi.IManagementObjectSearcherProxy>())
        {
        }

        public WmiDataProvider(
            IMspLog logger,
            Contracts.Wmi.IManagementObjectSearcherProxy managementObjectSearcherProxy)
        {
            _logger = logger;
            _managementObjectSearcherProxy = managementObjectSearcherProxy;
        }

        public DataProviderResult GetResult(DataProviderContext context)
        {
            // Cancellation is only checked on entry, and an empty result is returned without
            // running the search.
            if (context.CancellationToken.IsCancellationRequested)
            {
                _logger.Warn($"{FullClassName}.{nameof(GetResult)} => cancellation requested. Returning empty data.");
                return new DataProviderResult();
            }

            var metadataRows = new List<WmiMetadataRow>();

            // Any failure during the search or mapping is logged here and does not propagate. The
            // manager records no ScanError for it, and the rows gathered before the failure are
            // still returned.
            try
            {
                var searcher = new Core.Wmi.QfeSearcher(_logger, _managementObjectSearcherProxy);
                var updates = searcher.Search();

                foreach (var update in updates)
                {
                    var metadataRow = new WmiMetadataRow();

                    metadataRow.Caption = update.Caption;
                    metadataRow.Description = update.Description;
                    metadataRow.Name = update.Name;
                    metadataRow.Status = update.Status;
                    metadataRow.CsName = update.CsName;
                    metadataRow.FixComments = update.FixComments;
                    metadataRow.Kb = update.Kb;
                    metadataRow.InstalledBy = update.InstalledBy;
                    metadataRow.InstalledOn = update.InstalledOn;
                    metadataRow.ServicePackInEffect = update.ServicePackInEffect;

                    // FixComments is preferred as the category display name. When it is null or
                    // "", Description is looked up instead.
                    var category = Core.WindowsUpdateCategory.GetByDisplayName(String.IsNullOrEmpty(metadataRow.FixComments)
                        ? metadataRow.Description
                        : metadataRow.FixComments);

                    // When no category matches, UpdateCategoryGuid keeps the default Guid.Empty.
                    if (category != null)
                    {
                        metadataRow.UpdateCategoryGuid = category.Guid;
                    }

                    metadataRows.Add(metadataRow);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{FullClassName}.{nameof(GetResult)} => error when getting data from WMI. {ex}");
            }

            return new DataProviderResult(metadataRows);
        }
    }
}
