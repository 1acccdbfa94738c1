/*
 * Removes an installed Windows update with dism.exe. Uninstall stores the metadata and calls
 * RunExternalProcess, which gets its command line from GetProcessStartInfo. That method first
 * looks for the metadata's KB in package identities. For cumulative Windows or .NET updates it
 * then searches the descriptions of rollup packages. If no package matches, it throws
 * NotSupportedException, the exception type that UninstallActionHandler catches to fall back to
 * WUSA.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.CachedMetadataProvider;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.UninstallHandler
{
    public class DismUninstaller : ExternalProcessAction, IUninstaller
    {
        private readonly string _dismBinary = "dism.exe";

        private readonly IOsUtility _osUtility;
        private readonly IDismUtility _dismUtility;
        /// <summary>
        /// Set by Uninstall before the process runs, and read by GetProcessStartInfo and
        /// FindPackageByDescription.
        /// </summary>
        private CachedMetadata _metadata;

        public DismUninstaller(IMspLog logger, IOsUtility osUtility, IDismUtility dismUtility)
            : base(logger)
        {
            _osUtility = osUtility;
            _dismUtility = dismUtility;
        }

        public void Uninstall(Action action, CachedMetadata metadata, DateTime? killTime)
        {
            _metadata = metadata;
            RunExternalProcess(action, killTime, true);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            const string cumulativeTitle = "Cumulative Update for Windows";
            const string dotNetCumulativeTitle = "Cumulative Update for .NET Framework";
            const string dotNetPreviewTitle = "Cumulative Update Preview for .NET Framework";

            string packageName = null;
            Logger.Debug("Get package list, launching DISM tool");
            // The package list is fetched once and reused by all three search steps.
            var packages = _dismUtility.GetPackages();
            foreach (DismPackage p in packages)
            {
                // This is a case-sensitive substring match, and the first match wins. For example,
                // Kb 'KB123' matches the identity 'Package_for_KB123~...'.
                if (p.PackageIdentity != null && p.PackageIdentity.Contains(_metadata.Kb))
                {
                    packageName = p.PackageIdentity;
                    break;
                }
            }

            // This step runs only when no identity matched and the title names a Windows
            // cumulative update. The KB is then sought in the descriptions of packages whose
            // identity starts with Package_for_RollupFix.
            if (packageName == null && _metadata.Title != null && _metadata.Title.Contains(cumulativeTitle))
            {
                Logger.Debug($"DISM Package Name for {_metadata.Kb} wasn't found, checking 'Package_for_RollupFix'...");
                IEnumerable<DismPackage> filtered = packages.Where(p => p.PackageIdentity != null && p.PackageIdentity.StartsWith("Package_for_RollupFix"));
                packageName = FindPackageByDescription(filtered, _metadata.Kb);

            }

            // The same fallback applies to .NET cumulative and preview titles, over
            // Package_for_DotNetRollup packages. It runs only if the earlier steps found nothing.
            if (packageName == null && _metadata.Title != null &&
                (_metadata.Title.Contains(dotNetCumulativeTitle) || _metadata.Title.Contains(dotNetPreviewTitle)))
            {
                Logger.Debug($"DISM Package Name for {_metadata.Kb} wasn't found, checking 'Package_for_DotNetRollup'...");
                IEnumerable<DismPackage> filtered = packages.Where(p => p.PackageIdentity != null && p.PackageIdentity.StartsWith("Package_for_DotNetRollup"));
                packageName = FindPackageByDescription(filtered, _metadata.Kb);
            }

            if (string.IsNullOrEmpty(packageName))
            {
                throw new NotSupportedException($"Package for {_metadata.Kb} wasn't found inside installed DISM package list.");
            }

            // Quotes are stripped from the name before it is wrapped in quotes. For example,
            // 'Package_for_KB123' gives: /Online /Remove-Package /PackageName:"Package_for_KB123"
            // /quiet /norestart.
            return new ProcessStartInfo
            {
                Arguments = "/Online /Remove-Package /PackageName:\"" + packageName.Replace("\"", string.Empty) + "\" /quiet /norestart",
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), _dismBinary)
            };
        }

        private string FindPackageByDescription(IEnumerable<DismPackage> packages, string kb)
        {
            foreach (var package in packages)
            {
                // Description is filled in here, one package at a time, and the loop stops at the
                // first match, so packages after the match are never queried.
                _dismUtility.FillPackageInfo(package);
                if (!string.IsNullOrEmpty(package.Description) && package.Description.Contains(kb))
                {
                    Logger.Debug($"Found DISM package for {_metadata.Kb}: {package.PackageIdentity}, , Description: {package.Description}");
                    return package.PackageIdentity;
                }
            }

            return null;
        }
    }
}
