/*
 * XML-serializable record, with the XML type name "AnniversaryUpdatePattern", that pairs a
 * ReleaseId with a RegexPattern and a ClassificationId.
 */
using System;
using System.Xml.Serialization;

namespace PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator
{
	[Serializable]
	[XmlType("AnniversaryUpdatePattern")]
	public class FeatureUpdatesPattern
	{
		private const string UPDATES_CATEGORY_GUID = "cd5ffd1e-e932-4e3a-bf74-18bf0b1bbd83";

		/// <summary>
		/// XmlSerializer calls this constructor before reading elements, so the preset
		/// ClassificationId survives whenever the XML omits that element.
		/// </summary>
		public FeatureUpdatesPattern()
		{
			ClassificationId = UPDATES_CATEGORY_GUID;
		}

		public string ReleaseId { get; set; }
		public string RegexPattern { get; set; }
		public string ClassificationId { get; set; }
	}
}
