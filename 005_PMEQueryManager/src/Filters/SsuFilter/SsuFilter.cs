/*
 * Workflow filter that drops Servicing Stack Update rows for months earlier than the newest
 * installed SSU. Each SSU row is keyed by the "yyyy-MM" prefix of its title, and keys are compared
 * as strings, which orders them by date because the width is fixed. The metadata list is changed
 * in place. Errors are logged and not rethrown.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace PME.QueryManager.Filters.SsuFilter
{
    [WorkflowElement("SsuFilter")]
    class SsuFilter : IFilter, IWorkflowElement
    {
        private readonly IMspLogT<MspLogTypePmeQueryManager> _logger;
        private readonly string _className;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        public SsuFilter(IMspLogT<MspLogTypePmeQueryManager> logger)
        {
            _logger = logger;
            _className = GetType().Name;
        }

        public SsuFilter(IWindsorContainer container) : this (container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>())
        {
            _className = GetType().Name;
            _logger = container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>();
        }

        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            _logger.Debug($"Enter >>> {_className}.FilterMetadata()");
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn(_className + ".FilterMetadata => cancellation requested. Skipping filtering.");
                return;
            }

            try
            {
                // The lookahead captures only the date part, so "2021-04 Servicing Stack Update
                // for Windows 10…" gives the key "2021-04". Titles without that phrase are not
                // treated as SSUs.
                var regex = new Regex(@"\d{4}-\d{2}(?= Servicing Stack Update for Windows)");

                // Several SSUs of one month (other architectures or OS versions) each keep a pair.
                List<KeyValuePair<string, MetadataRow>> ssuKV = metadata.Where(x =>
                {
                    // Rows with no Title are excluded. A non-string Title is treated as empty and
                    // does not match.
                    if (x.Fields.ContainsKey(MetadataRowFieldName.Title))
                        return regex.IsMatch(x.Fields[MetadataRowFieldName.Title] as string ?? string.Empty);

                    return false;
                }).Select(x => new KeyValuePair<string, MetadataRow>(regex.Match(x.Fields[MetadataRowFieldName.Title] as string ?? string.Empty).Value, x)).ToList();

                // IsInstalled is cast straight to bool, so it must hold a boxed bool. The
                // installed SSUs are sorted by key in descending order, so the first one is the
                // newest month.
                var latestInstalledSsu = ssuKV
                    .Where(x => x.Value.Fields[MetadataRowFieldName.IsInstalled] != null && (bool)x.Value.Fields[MetadataRowFieldName.IsInstalled])
                    .OrderByDescending(x => x.Key)
                    .FirstOrDefault();

                // With no installed SSU, FirstOrDefault returns the default pair (null key and
                // value), and nothing is removed. Otherwise only strictly older months go: with
                // 2021-03 installed, 2021-01 is removed while other 2021-03 rows and 2021-05 stay.
                if (!latestInstalledSsu.Equals(new KeyValuePair<string, MetadataRow>()))
                    foreach (var ssu in ssuKV.Where(x => x.Key.CompareTo(latestInstalledSsu.Key) < 0))
                {
                    var latestInstalledSsuTitle = MetadataRowUtilities.GetStringFieldValue(latestInstalledSsu.Value, MetadataRowFieldName.Title, false);
                    string message = $"Removing patch [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(ssu.Value)}] {MetadataRowUtilities.GetStringFieldValue(ssu.Value, MetadataRowFieldName.Title, false)} because it is superseded by installed SSU [{latestInstalledSsuTitle}]";
                            _logger.Debug($"{_className}.FilterMetadata() => {message}");
                    _logger.Audit($"[{Name}] {message}");
                    // Rows are removed while looping over ssuKV, a separate list, so the loop is
                    // not disturbed.
                    metadata.Remove(ssu.Value);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and removals made before it stay in effect.
                _logger.ErrorFormat($"{_className}.FilterMetadata => Error in filtering SSU. {ex}");
            }
        }
    }
}
