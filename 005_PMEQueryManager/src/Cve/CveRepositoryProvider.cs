/*
 * Supplies CVE records to CveManager by binding the shared repository-provider base to the
 * vulnerability XML file, its root element and the daily metadata repository.
 */
using PME.Contracts.QueryManager.Cve;
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.Cve
{
    public class CveRepositoryProvider : AbstractRepositoryProvider<PME.Contracts.QueryManager.Cve.Cve>, ICveRepositoryProvider
    {
        /// <summary>
        /// The base class uses these three values to find the file and the XML root it parses.
        /// </summary>
        protected override string RepositoryGuid => RepositoryGuids.DailyMetadata;
        protected override string InnerFileName => "VulnerabilityData.xml";
        protected override string XmlRoot => "Vulnerabilities";

        public CveRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
