namespace PME.Core.PmeGlobalConfiguration
{
	public class PmeGlobalConfigurationFeatureEntry
	{
		/// <summary>
		/// The name of the feature enabled
		/// </summary>
		public string Feature { get; set; }

		/// <summary>
		/// The feature entry's threshold for activation
		/// </summary>
		public int Threshold { get; set; } = 1000;
	}
}
