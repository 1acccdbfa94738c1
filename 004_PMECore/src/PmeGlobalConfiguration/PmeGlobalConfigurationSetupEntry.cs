/*
 * One installer offering selected by ProfileKey: its target version, download URI, two checksums
 * and size. SetupWrapperBase uses these to name, fetch and verify the cached installer.
 */
using MspPlatform.Contracts.Common;
using PME.Contracts.Common;
using PME.Core.Configuration;
namespace PME.Core.PmeGlobalConfiguration
{
	public class PmeGlobalConfigurationSetupEntry : IPmeGlobalConfigurationEntry
	{
		public string ProfileKey { get; set; }

		public string TargetVersion { get; set; }

		public string InstallerURI { get; set; }

		public string InstallerSHA256Checksum { get; set; }

		public string InstallerESHA256Checksum { get; set; }

		public string InstallerFileSize { get; set; }
	}
}
