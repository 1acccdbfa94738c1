/*
 * Checks WsusProductsLookup against machines faked through PME_OS_* environment variables set in a
 * ProcessStateScope. GetDeviceProductId is expected to map version, architecture, server flag and
 * caption to a product GUID. GetDeviceProductIdSpecific can also follow the release id, and both
 * return null when no row fits. Each lookup is resolved from a new container after the variables
 * are set.
 */
using System;
using PME.Core.WsusProductsLookup;
using Xunit;

namespace PME.Tests.Core
{
    [Collection("ProcessState")]
    public class WsusProductsLookupTests
    {
        private static readonly Guid Windows10 = new Guid("a3c2375d-0c8a-42f9-bce0-28333e198407");
        private static readonly Guid Windows10From1903 = new Guid("b3c75dc1-155f-4be4-b015-3f1a91758e52");
        private static readonly Guid Server2016 = new Guid("569e8e8f-c6cd-42c8-92a3-efbb20a0f6f5");
        private static readonly Guid Server2019 = new Guid("f702a48c-919b-45d6-9aef-ca4248d50397");

        private static IWsusProductsLookup Lookup() => PmeContainer.Create().Resolve<IWsusProductsLookup>();

        /// <summary>
        /// Sets the five PME_OS_* variables for one faked machine. Disposing the returned scope
        /// restores their earlier values.
        /// </summary>
        private static ProcessStateScope Machine(string version, string architecture, bool server, string releaseId, string caption)
        {
            var scope = new ProcessStateScope();
            scope.Set("PME_OS_VERSION", version);
            scope.Set("PME_OS_ARCHITECTURE", architecture);
            scope.Set("PME_OS_SERVER", server ? "true" : "false");
            scope.Set("PME_OS_RELEASE_ID", releaseId);
            scope.Set("PME_OS_CAPTION", caption);
            return scope;
        }

        [Fact]
        public void DeviceProductId_OfAWindows10Workstation_FollowsTheReleaseIdOnlyWhenAsked()
        {
            // Release 1809 stays on Windows10 for both calls. Release 2004 changes only the
            // specific id, to Windows10From1903.
            using (Machine("10.0.17763", "x64", false, "1809", "Microsoft Windows 10 Pro"))
            {
                Assert.Equal(Windows10, Lookup().GetDeviceProductId());
                Assert.Equal(Windows10, Lookup().GetDeviceProductIdSpecific());
            }
            using (Machine("10.0.19041", "x64", false, "2004", "Microsoft Windows 10 Pro"))
            {
                Assert.Equal(Windows10, Lookup().GetDeviceProductId());
                Assert.Equal(Windows10From1903, Lookup().GetDeviceProductIdSpecific());
            }
        }

        [Fact]
        public void DeviceProductId_PicksServersByCaption_AndExactArchitectureRowsFirst_AndNullForUnknownSystems()
        {
            // Servers are expected to be told apart by caption. A 2022 caption has no matching row
            // and gives null even with a 10.0 version.
            using (Machine("10.0.17763", "x64", true, "1809", "Microsoft Windows Server 2019 Standard"))
            {
                Assert.Equal(Server2019, Lookup().GetDeviceProductId());
            }
            using (Machine("10.0.14393", "x64", true, "1607", "Microsoft Windows Server 2016 Datacenter"))
            {
                Assert.Equal(Server2016, Lookup().GetDeviceProductId());
            }
            using (Machine("10.0.20348", "x64", true, "21H2", "Microsoft Windows Server 2022 Standard"))
            {
                Assert.Null(Lookup().GetDeviceProductId());
            }
            // An x64 edition of an old version is expected to take the row with the exact
            // architecture before any other row.
            using (Machine("5.2.3790", "x64", false, "", "Microsoft Windows XP Professional x64 Edition"))
            {
                Assert.Equal(new Guid("4cb6ebd5-e38a-4826-9f76-1416a6f563b0"), Lookup().GetDeviceProductId());
            }
            // A version with no row at all gives null from both methods.
            using (Machine("4.0.1381", "x86", false, "", "Microsoft Windows NT 4.0"))
            {
                Assert.Null(Lookup().GetDeviceProductId());
                Assert.Null(Lookup().GetDeviceProductIdSpecific());
            }
        }

        [Fact]
        public void ProductsAreFoundByIdAndByExactName()
        {
            var lookup = Lookup();

            // GetProductByName matches exactly and is case-sensitive, so the lower-case name gives
            // null.
            Assert.Equal("Windows 10", lookup.GetProductById(Windows10.ToString()).Description);
            Assert.Null(lookup.GetProductById(Guid.NewGuid().ToString()));
            Assert.Equal(Server2019, lookup.GetProductByName("Windows Server 2019").ProductGuid);
            Assert.Null(lookup.GetProductByName("windows server 2019"));
        }
    }
}
