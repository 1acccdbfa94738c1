using MspPlatform.Contracts.Common;
using PME.Contracts.Common;
using PME.Core.Configuration;
using System.Collections.Generic;
namespace PME.Core.PmeGlobalConfiguration
{
	/// <summary>
	/// One entry per profile key; its Features list may be null, which counts as no features.
	/// </summary>
	public class PmeGlobalConfigurationFeatureFlagEntry : IPmeGlobalConfigurationEntry
	{
		/// <summary>
		/// Identifies which feature entries should be considered enabled for a given pme version and profile
		/// </summary>
		public string ProfileKey { get; set; }

		/// <summary>
		/// The list of features which are enabled for a profile and version
		/// </summary>
		public List<PmeGlobalConfigurationFeatureEntry> Features { get; set; }
	}
}
