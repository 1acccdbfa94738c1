/*
 * Declares a wrapper over third-party patching with three groups of methods. Run methods start
 * queries, or an update or uninstall for a named application. Read methods return installed and
 * available updates, vendors, and update or uninstall results. Clean methods clear those results.
 */
using System.Collections.Generic;

namespace PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider
{
	public interface IThirdPartyPatchWrapper
	{
		IEnumerable<ThirdPartyApplicationMetadata> ReadInstalledUpdates();
		IEnumerable<ThirdPartyApplicationMetadata> ReadAvailableUpdates();
		IEnumerable<ThirdPartyVendor> ReadInstalledVendors();
		IEnumerable<ThirdPartyVendor> ReadAvailableVendors();
		IEnumerable<ThirdPartyPatchUpdateResult> ReadUpdateResult();
		IEnumerable<ThirdPartyPatchUninstallResult> ReadUninstallResult();

		void RunQueryInstalledUpdates();
		void RunQueryAvailableUpdates();
		void RunUpdate(string application);
		void RunUninstall(string application);

		void EnsureExeExists();

		void CleanResultFiles();
		void CleanUpdateResult();
		void CleanUninstallResult();
	}
}
