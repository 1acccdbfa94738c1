// Stand-in for Windows' Update Agent API (WUApiLib): the installer, which marks its updates
// (and their bundled parts) installed in the catalogue, adds their history entries and records
// a pending restart in the catalogue's RebootRequired attribute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// Installs updates by marking them installed.
    /// </summary>
    internal class UpdateInstaller : IUpdateInstaller4
    {
        public UpdateCollection Updates { get; set; }
        public bool AllowSourcePrompts { get; set; } = true;
        public bool ForceQuiet { get; set; }

        /// <summary>
        /// True once an installation has asked for a restart (the catalogue's RebootRequired).
        /// </summary>
        public bool RebootRequiredBeforeInstallation => XmlValues.Flag(Catalogue.Load(), "RebootRequired", false);

        /// <summary>
        /// Installs every update whose licence terms are accepted; the others fail with
        /// WU_E_EULAS_DECLINED. No update fails with WU_E_NO_UPDATE (0x80240024).
        /// </summary>
        public IInstallationResult Install()
        {
            if (Updates == null || Updates.Count == 0)
            {
                throw WuaErrors.Create(WuaErrors.NoUpdate);
            }
            var updates = Updates.Cast<Update>().ToList();
            var results = new List<UpdateInstallationResult>();
            foreach (var update in updates)
            {
                if (update.EulaAccepted)
                {
                    update.MarkInstalled();
                    results.Add(new UpdateInstallationResult(OperationResultCode.orcSucceeded, 0, update.RebootRequired));
                }
                else
                {
                    results.Add(new UpdateInstallationResult(OperationResultCode.orcFailed, WuaErrors.EulasDeclined, false));
                }
            }
            Catalogue.Change(root => Record(root, updates, results));
            return new InstallationResult(results);
        }

        /// <summary>
        /// The stand-in's installations are final at once, so there is nothing left to commit.
        /// </summary>
        public void Commit(uint dwFlags)
        {
        }

        private static void Record(XElement root, List<Update> updates, List<UpdateInstallationResult> results)
        {
            var history = root.Element("History");
            if (history == null)
            {
                history = new XElement("History");
                root.Add(history);
            }
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            for (var i = 0; i < updates.Count; i++)
            {
                history.Add(new XElement("HistoryEntry",
                    new XAttribute("UpdateID", updates[i].Identity.UpdateID),
                    new XAttribute("RevisionNumber", updates[i].Identity.RevisionNumber),
                    new XAttribute("Date", now),
                    new XAttribute("ResultCode", results[i].ResultCode.ToString().Substring("orc".Length))));
            }
            if (results.Any(r => r.RebootRequired))
            {
                root.SetAttributeValue("RebootRequired", "true");
            }
        }
    }

    internal class InstallationResult : IInstallationResult
    {
        private readonly List<UpdateInstallationResult> _results;

        public InstallationResult(List<UpdateInstallationResult> results)
        {
            _results = results;
        }

        /// <summary>
        /// WU_E_ALL_UPDATES_FAILED when no update was installed, else 0.
        /// </summary>
        public int HResult => ResultCode == OperationResultCode.orcFailed ? WuaErrors.AllUpdatesFailed : 0;

        public OperationResultCode ResultCode =>
            _results.All(r => r.ResultCode == OperationResultCode.orcSucceeded) ? OperationResultCode.orcSucceeded
            : _results.Any(r => r.ResultCode == OperationResultCode.orcSucceeded) ? OperationResultCode.orcSucceededWithErrors
            : OperationResultCode.orcFailed;

        public bool RebootRequired => _results.Any(r => r.RebootRequired);

        public IUpdateInstallationResult GetUpdateResult(int updateIndex) => _results[updateIndex];
    }

    internal class UpdateInstallationResult : IUpdateInstallationResult
    {
        public UpdateInstallationResult(OperationResultCode resultCode, int hresult, bool rebootRequired)
        {
            ResultCode = resultCode;
            HResult = hresult;
            RebootRequired = rebootRequired;
        }

        public int HResult { get; }
        public OperationResultCode ResultCode { get; }
        public bool RebootRequired { get; }
    }
}
