/*
 * Checks MsiExecErrorCodeHelper lookups: known codes carry reboot and recache flags and a
 * description, unknown codes give null, and every value of the MsiExecErrorCodes enum has an
 * entry.
 */
using System;
using PME.Core.ErrorHandler;
using Xunit;

namespace PME.Tests.Core
{
    public class MsiExecErrorCodeHelperTests
    {
        [Fact]
        public void GetMsiErrorCodeInfo_TellsRebootAndRecacheForKnownCodes_AndNullForUnknownOnes()
        {
            var reboot = MsiExecErrorCodeHelper.GetMsiErrorCodeInfo(3010);
            Assert.True(reboot.Reboot);
            Assert.False(reboot.Recache);
            Assert.StartsWith("ERROR_SUCCESS_REBOOT_REQUIRED", reboot.Description);

            var recache = MsiExecErrorCodeHelper.GetMsiErrorCodeInfo(13);
            Assert.True(recache.Recache);
            Assert.False(recache.Reboot);

            Assert.Null(MsiExecErrorCodeHelper.GetMsiErrorCodeInfo(12345));

            // Ties the enum to the lookup, so adding an enum value without lookup data makes this
            // test fail.
            foreach (int code in Enum.GetValues(typeof(MsiExecErrorCodes)))
            {
                Assert.NotNull(MsiExecErrorCodeHelper.GetMsiErrorCodeInfo(code));
            }
        }
    }
}
