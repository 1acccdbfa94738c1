/*
 * Writes servicing package keys and an update key under HKLM, plus matching .mum files in a
 * Windows folder named through PME_WINDOWS_FOLDER, then reads them back with RegistryDataProvider.
 * The test expects a single row for the KB the packages share, named from the .mum of the package
 * in state 112, and a row for the KB in the update key's PackageName. Every key it creates goes
 * into keys and is deleted in the finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PME.Contracts.QueryManager.DataProviders;
using PME.QueryManager.DataProviders.RegistryDataProvider;
using Xunit;

namespace PME.Tests.QueryManager
{
    /// <summary>
    /// Runs in the ProcessState collection because it changes environment variables through the
    /// scope and writes to the registry.
    /// </summary>
    [Collection("ProcessState")]
    public class RegistryDataProviderTests
    {
        private const string Packages = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";

        [Fact]
        public void GetResult_ReportsTheInstalledPackageOfAKb_AndTheKbInTheNameOfAnUpdateKey()
        {
            using (var scope = new ProcessStateScope())
            using (var container = PmeContainer.Create())
            {
                scope.Set("PME_WINDOWS_FOLDER", Path.Combine(scope.Folder, "Windows"));
                var servicing = Path.Combine(scope.Folder, "Windows", "servicing", "Packages");
                Directory.CreateDirectory(servicing);
                // keys[0] is the parent of the update key added below; deleting it in the finally
                // block removes that subkey too.
                var keys = new List<string> { @"SOFTWARE\Wow6432Node\Microsoft\Updates\Windows 10" };
                // Superseded packages (state 80) of the KB beside the installed one (112), in whatever order the registry lists them.
                foreach (var (revision, state) in new[] { (1, 80), (2, 80), (3, 112), (4, 80) })
                {
                    // Only the last revision number differs, so all four packages share the KB;
                    // revision 3 is the one in state 112.
                    var package = $"Package_for_KB5034122~31bf3856ad364e35~amd64~~19041.3930.1.{revision}";
                    keys.Add($@"{Packages}\{package}");
                    // keys.Last() is the package key just added to the list.
                    using (var key = Registry.LocalMachine.CreateSubKey(keys.Last()))
                    {
                        key.SetValue("InstallClient", "WindowsUpdateAgent");
                        key.SetValue("CurrentState", state, RegistryValueKind.DWord);
                        key.SetValue("Visibility", 1, RegistryValueKind.DWord);
                    }
                    // Mono's registry lists key names in lower case.
                    File.WriteAllText(Path.Combine(servicing, package.ToLowerInvariant() + ".mum"), $"<assembly description='Security Update {revision}' " +
                        "supportInformation='http://support.microsoft.com/?kbid=5034122'><package identifier='KB5034122' releaseType='Security Update' /></assembly>");
                }
                // The parent key's name carries no KB, so 4023057 can only come from the
                // PackageName value.
                using (var key = Registry.LocalMachine.CreateSubKey(keys[0] + @"\DisplayDriverUpdate"))
                {
                    key.SetValue("PackageName", "Update for Windows 10 (KB4023057)");
                }
                try
                {
                    var rows = new RegistryDataProvider(container).GetResult(new DataProviderContext(CancellationToken.None)).Data.Cast<RegistryMetadataRow>().ToList();

                    // Single with a predicate fails if the four packages give more than one
                    // 5034122 row; the name must be the description in revision 3's .mum.
                    Assert.Equal("Security Update 3", Assert.Single(rows, r => r.Kb == "5034122").Name);
                    Assert.Contains(rows, r => r.Kb == "4023057");
                }
                finally
                {
                    // Passing false to DeleteSubKeyTree means a key that was never created doesn't
                    // throw, so cleanup still works if setup stopped early.
                    keys.ForEach(key => Registry.LocalMachine.DeleteSubKeyTree(key, false));
                }
            }
        }
    }
}
