/*
 * Feeds PatchPrerequisiteMetadataRepositoryProvider a repository zip through ProcessStateScope and
 * checks what GetData parses from it. The provider is resolved from the test container and reaches
 * the repository folder named in the scope's cache-agent settings. The zip is expected to hold
 * WindowsUpdateAgent.xml, and a wrong inner name fails differently from a missing zip.
 */
using System.IO;
using System.Linq;
using PME.Contracts.Common;
using PME.Core;
using PME.Core.PatchPrerequisites.Objects;
using PME.Core.RepositoryProviders;
using Xunit;

namespace PME.Tests.Core
{
    [Collection("ProcessState")]
    public class PatchPrerequisiteMetadataRepositoryProviderTests
    {
        /// <summary>
        /// One prerequisite. InstallerFile and Command each wrap a nested element of the same name,
        /// so each parses into a list with a single entry.
        /// </summary>
        private const string Agents =
            "<WindowsUpdateAgents><PatchPrerequisite>" +
            "<OSName>Windows 7</OSName><Architecture>x64</Architecture><GUID>7f1e2d3c-0000-4000-8000-000000000001</GUID>" +
            "<InstallerFile><InstallerFile><URL>http://127.0.0.1/kb4474419.msu</URL><SHA1Checksum>ab12</SHA1Checksum><Size>10</Size></InstallerFile></InstallerFile>" +
            "<Command><Command><Cmd>wusa.exe</Cmd><Args>/quiet</Args></Command></Command>" +
            "<ReleaseDate>2019-09-10T00:00:00</ReleaseDate><KBNumber>4474419</KBNumber>" +
            "</PatchPrerequisite></WindowsUpdateAgents>";

        private static IRepositoryProvider<PatchPrerequisite> Provider() =>
            PmeContainer.Create().Resolve<IRepositoryProvider<PatchPrerequisite>>();

        [Fact]
        public void GetData_ReadsTheInnerFileOfTheSemiAnnualRepository()
        {
            using (var scope = new ProcessStateScope())
            {
                scope.AddRepository(RepositoryGuids.SemiAnnualMetadata, "WindowsUpdateAgent.xml", Agents);

                var prerequisite = Assert.Single(Provider().GetData());

                Assert.Equal("7f1e2d3c-0000-4000-8000-000000000001", prerequisite.GUID);
                Assert.Equal("4474419", prerequisite.KBNumber);
                Assert.Equal("http://127.0.0.1/kb4474419.msu", prerequisite.InstallerFile.Single().URL);
                Assert.Equal("wusa.exe", prerequisite.Command.Single().Cmd);
            }
        }

        [Fact]
        public void GetData_Throws_WhenTheRepositoryOrItsInnerFileIsMissing()
        {
            using (new ProcessStateScope())
            {
                // No repository was added, so the download fails and the test expects the
                // provider's Pme003 exception.
                Assert.Throws<Pme003FileCacheServiceAgentCannotDownloadFromSisException>(() => Provider().GetData());
            }
            using (var scope = new ProcessStateScope())
            {
                // The zip exists but holds the wrong inner file name, which surfaces as
                // FileNotFoundException instead.
                scope.AddRepository(RepositoryGuids.SemiAnnualMetadata, "Other.xml", Agents);
                Assert.Throws<FileNotFoundException>(() => Provider().GetData());
            }
        }
    }
}
