/*
 * Runs the DeleteOldFiles maintenance job against real files to check its two rules. It deletes
 * only *.log files older than 30 days, including those in subfolders, and it acts only when the
 * configured path is the platform folder reached through %MspProgramData%. Files are aged by
 * moving their last write time 40 days back.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using MspPlatform.Logging;
using MspPlatform.Contracts.Logging;
using PME.Core.Maintenance;
using Xunit;

namespace PME.Tests.Core
{
    [Collection("ProcessState")]
    public class DeleteOldFilesTests
    {
        private static string OldFile(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            // Forty days back clears the 30-day cut-off by a wide margin, so timing during the
            // test run cannot flip the result.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-40));
            return path;
        }

        private static void Run(string path) =>
            new DeleteOldFiles(new DeleteOldFilesConfiguration { Path = path, SearchPattern = "*.log", NumberOfDays = 30 },
                new MspLogT<MspLogTypeBase>(), new FileSystem()).Execute();

        [Fact]
        public void Execute_DeletesOldMatchingFilesUnderAnAllowedRoot_AndRefusesOtherPaths()
        {
            using (var scope = new ProcessStateScope())
            {
                var name = "PmeTests_" + Guid.NewGuid().ToString("N");
                // A uniquely named folder under the real platform folder, removed in the finally
                // block even when an assertion fails.
                var folder = Path.Combine(ProcessStateScope.PlatformFolder, name);
                try
                {
                    var oldLog = OldFile(folder, "old.log");
                    var oldNestedLog = OldFile(Path.Combine(folder, "nested"), "old.log");
                    var oldText = OldFile(folder, "old.txt");
                    var newLog = Path.Combine(folder, "new.log");
                    File.WriteAllText(newLog, "new");
                    var outsideLog = OldFile(scope.Folder, "old.log");

                    // None of these three runs may delete anything: a path that climbs out with ..
                    // and back in, a bare path without %MspProgramData%, and an absolute folder
                    // placed after the variable.
                    Run($"%MspProgramData%\\{name}/../{name}");
                    Run(scope.Folder);
                    Run($"%MspProgramData%\\{scope.Folder}");
                    Assert.True(File.Exists(oldLog));
                    Assert.True(File.Exists(outsideLog));

                    // Only the plain allowed form deletes. The nested old.log goes too, while the
                    // .txt file and the fresh log stay.
                    Run($"%MspProgramData%\\{name}");
                    Assert.False(File.Exists(oldLog));
                    Assert.False(File.Exists(oldNestedLog));
                    Assert.True(File.Exists(oldText));
                    Assert.True(File.Exists(newLog));
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
