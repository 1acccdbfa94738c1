/*
 * Exercises IPmeConfigProvider on the real config file in the PME data folder, which the scope
 * saves first and restores on Dispose. One test walks a sequence of states. A missing file gives
 * defaults, a partial file fills its gaps from the defaults, a save writes the detection mode, and
 * a truncated file falls back to defaults again.
 */
using System.IO;
using PME.Contracts.Common;
using PME.Core;
using PME.Core.Configuration;
using Xunit;

namespace PME.Tests.Core
{
    [Collection("ProcessState")]
    public class PmeConfigProviderTests
    {
        private static readonly string ConfigFile = Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir, "PmeConfig.xml");

        [Fact]
        public void ReadConfiguration_GivesDefaultsForAMissingOrCorruptFile_AndReadsBackWhatIsSaved()
        {
            using (var scope = new ProcessStateScope())
            using (var container = PmeContainer.Create())
            {
                scope.KeepFile(ConfigFile);
                var provider = container.Resolve<IPmeConfigProvider>();

                File.Delete(ConfigFile);
                var defaults = provider.ReadConfiguration();
                Assert.Equal("default", defaults.Profile);
                Assert.Equal(DetectionMode.Online, defaults.DetectionMode);
                Assert.True(defaults.CumulativeUpdatesEnabled);
                Assert.Equal(PerunMode.On, defaults.Perun);
                Assert.Equal(900, defaults.ScanWaitTimeoutInSeconds);

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                // OfflineScan stores the detection mode as a number, and the test expects 1 to
                // read as Offline. The installation timeout is left out, so it should come back as
                // the default of 180.
                File.WriteAllText(ConfigFile, "<Configuration><OfflineScan>1</OfflineScan><Profile>beta</Profile></Configuration>");
                var written = provider.ReadConfiguration();
                Assert.Equal(DetectionMode.Offline, written.DetectionMode);
                Assert.Equal("beta", written.Profile);
                Assert.Equal(180, written.DefaultInstallationTimeoutInMinutes);

                // Per the assertion that follows, Hybrid is written as 2.
                provider.SaveConfiguration(new PmeConfig { DetectionMode = DetectionMode.Hybrid });
                Assert.Contains("<OfflineScan>2</OfflineScan>", File.ReadAllText(ConfigFile));
                Assert.Equal(DetectionMode.Hybrid, provider.ReadConfiguration().DetectionMode);

                // The XML is cut off mid-tag. The test expects no exception, only the default
                // values.
                File.WriteAllText(ConfigFile, "<Configuration><OfflineScan>1</Offline");
                var corrupt = provider.ReadConfiguration();
                Assert.Equal(DetectionMode.Online, corrupt.DetectionMode);
                Assert.Equal("default", corrupt.Profile);
            }
        }
    }
}
