/*
 * Runs the action delegator once over five actions that should all end before any handler does
 * work, then checks what it set on each action and which results it wrote. The container supplies
 * the delegator and the cached-metadata and action-persistence providers, and the test uses them
 * in that order: save metadata, execute, read persisted results back. Files the run may write are
 * registered with the process-state scope first. A results folder the test itself created is
 * deleted afterwards if it stayed empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Contracts.CachedMetadataProvider;
using PME.Core;
using PME.Core.ActionPersistanceProvider;
using PME.Core.CachedMetadataProvider;
using Xunit;

namespace PME.Tests.ActionManager
{
    /// <summary>
    /// The delegator on a request whose patches are all skipped or fail before any handler runs:
    /// an installed patch, a patch superseded through a patch that is only in the cached metadata,
    /// an uninstallation of a patch that isn't installed, a patch no handler serves and an unknown
    /// patch.
    /// </summary>
    [Collection("ProcessState")]
    public class ActionDelegatorTests
    {
        private const string Installed = "a0000000-0000-4000-8000-000000000001";
        /// <summary>
        /// Superseded only at one remove: Superseding supersedes CachedOnly, and CachedOnly
        /// supersedes this patch.
        /// </summary>
        private const string SupersededViaCachedOnly = "a0000000-0000-4000-8000-000000000002";
        private const string Superseding = "a0000000-0000-4000-8000-000000000003";
        /// <summary>
        /// Has cached metadata but no action in the request, so the supersedence chain can only be
        /// followed through metadata.
        /// </summary>
        private const string CachedOnly = "a0000000-0000-4000-8000-000000000004";
        private const string NotInstalled = "a0000000-0000-4000-8000-000000000005";
        private const string Unknown = "a0000000-0000-4000-8000-000000000006";

        /// <summary>
        /// The file the test looks for as an action's saved result, named by GUID and action type,
        /// e.g. "a0000000-0000-4000-8000-000000000006-Installation" in the results folder.
        /// </summary>
        private static string ResultFile(string guid, ActionType actionType) =>
            Path.Combine(Constants.ActionResultsLocation, $"{guid}-{actionType}");

        [Fact]
        public void Execute_SkipsInstalledAndSupersededPatches_AndSavesTheErrorsOfTheOthers()
        {
            // Checked before the run so that only a folder the run created is deleted at the end.
            var resultsFolderIsNew = !Directory.Exists(Constants.ActionResultsLocation);
            using (var scope = new ProcessStateScope())
            using (var container = ActionManagerContainer.Create())
            {
                // Registered with the scope before the metadata save below.
                scope.KeepFile(Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir, "CachedMetadata.xml"));
                var actions = new List<Action>
                {
                    new Action { Guid = Installed, ActionType = ActionType.Installation },
                    new Action { Guid = SupersededViaCachedOnly, ActionType = ActionType.Installation },
                    new Action { Guid = Superseding, ActionType = ActionType.Installation },
                    new Action { Guid = NotInstalled, ActionType = ActionType.Uninstallation },
                    new Action { Guid = Unknown, ActionType = ActionType.Installation }
                };
                // Every possible result file is registered, since the final assertions expect some
                // of them to exist and others not.
                actions.ForEach(a => scope.KeepFile(ResultFile(a.Guid, a.ActionType)));
                // CachedOnly is saved although no action names it; that entry is what links
                // SupersededViaCachedOnly to Superseding.
                container.Resolve<ICachedMetadataProvider>().SaveCachedMetadata(new[]
                {
                    new CachedMetadata { Guid = Installed, Title = "Installed update", DataProviderType = "Wua", IsInstalled = true },
                    new CachedMetadata { Guid = SupersededViaCachedOnly, DataProviderType = "Wua" },
                    // No handler serves this provider type, so the superseding install fails.
                    new CachedMetadata { Guid = Superseding, Title = "Superseding update", DataProviderType = "NoSuchProvider", SupersededUpdateIDs = { CachedOnly } },
                    new CachedMetadata { Guid = CachedOnly, DataProviderType = "Wua", SupersededUpdateIDs = { SupersededViaCachedOnly } },
                    new CachedMetadata { Guid = NotInstalled, DataProviderType = "Wua" }
                });

                // The actions in the list are updated in place, so the assertions read them from
                // the same objects.
                container.Resolve<IActionDelegator>().Execute(CancellationToken.None, new StartActionsParameters { Actions = actions });

                var installed = actions[0];
                var superseded = actions[1];
                var superseding = actions[2];
                var uninstall = actions[3];
                var unknown = actions[4];
                // An installation of an installed patch and an uninstallation of a patch that
                // isn't installed are both reported as skipped with no error; the installed one
                // still takes its title from metadata.
                Assert.True(installed.IsSkippedInstallation);
                Assert.Null(installed.Error);
                Assert.Equal("Installed update", installed.Title);
                Assert.True(uninstall.IsSkippedInstallation);
                Assert.Null(uninstall.Error);
                // Not skipped: its provider type has no handler, so it fails with the resolver's
                // error.
                Assert.False(superseding.IsSkippedInstallation);
                Assert.Equal("Internal error: couldn't resolve action handler", superseding.Error);
                // Skipped, and yet failed with the patch that supersedes it.
                Assert.True(superseded.IsSkippedInstallation);
                Assert.Equal("Action for superseding patch finished with error: " + superseding.Error, superseded.Error);
                // A GUID missing from the metadata fails with a message naming it.
                Assert.Equal($"Internal error: patch id [{Unknown}] is not located in metadata. Please re-run the patch scan.", unknown.Error);

                // Skipped actions leave no result.
                var persistence = container.Resolve<IActionPersistenceProvider>();
                // Only the two failed actions have a persisted result, with the same error and,
                // for Superseding, the metadata title.
                Assert.Equal(superseding.Error, persistence.LoadAction(Superseding, ActionType.Installation).Error);
                Assert.Equal("Superseding update", persistence.LoadAction(Superseding, ActionType.Installation).Title);
                Assert.Equal(unknown.Error, persistence.LoadAction(Unknown, ActionType.Installation).Error);
                // The superseded action counts as skipped here although it carries an error.
                Assert.All(new[] { installed, superseded, uninstall }, a => Assert.False(File.Exists(ResultFile(a.Guid, a.ActionType))));
            }
            // Removed only when this run created it and nothing was left in it, so a results
            // folder that already existed is not touched.
            if (resultsFolderIsNew && !Directory.EnumerateFileSystemEntries(Constants.ActionResultsLocation).Any())
            {
                Directory.Delete(Constants.ActionResultsLocation);
            }
        }
    }
}
