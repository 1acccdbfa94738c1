/*
 * XML-serializable EULA record, with the XML type name "EulaRecord", that holds EulaText keyed by
 * release, language, edition and licence type. It comes with a repository provider that binds the
 * generic feature-updates repository to this record type.
 */
using System;
using System.Xml.Serialization;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator
{
	[Serializable]
	[XmlType("EulaRecord")]
	public class FeatureUpdatesEula
	{
		public string ReleaseId { get; set; }
		public string LanguageCode { get; set; }
		public string Edition { get; set; }
		public string LicenseType { get; set; }
		public string EulaText { get; set; }
	}

	/// <summary>
	/// Adds no behaviour of its own: it passes the logger and the download and file utilities to
	/// the generic base.
	/// </summary>
	class FeatureUpdatesEulaRepositoryProvider : AbstractFeatureUpdatesRepositoryProvider<FeatureUpdatesEula>
	{
		public FeatureUpdatesEulaRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, 
			IFileIoUtility fileIoUtility)
			: base(logger, downloadUtility, fileIoUtility)
		{
		}
	}
}
