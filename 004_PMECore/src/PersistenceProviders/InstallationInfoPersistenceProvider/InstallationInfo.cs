/*
 * One persisted record per patch GUID: the attempt count, the installed flag and the time of the
 * last change, if any.
 */
using System;
using System.Xml.Serialization;

namespace PME.Core.PersistenceProviders.InstallationInfoPersistenceProvider
{
	[XmlRoot("InstallationInfoList")]
	public class InstallationInfo
	{
		public string Guid { get; set; }
		public int InstallAttempts { get; set; }
		public bool IsInstalled { get; set; }
		public DateTime? ChangeDate { get; set; }
	}
}
