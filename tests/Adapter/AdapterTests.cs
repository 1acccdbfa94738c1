/*
 * Drives the adapter's AdaptResponse with a canned JSON-RPC request and response, and checks which
 * result type comes back and what gets written to disk. Each call builds a fresh adapter with its
 * own logger, persistence provider and file utility, so no state carries from one call to the
 * next. The tests that touch files join the ProcessState collection, so they run one at a time.
 */
using System.Collections.Generic;
using System.IO;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Rpc;
using MspPlatform.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.QueryManager;
using PME.Core.ActionPersistanceProvider;
using PME.Core.Logging;
using Xunit;

namespace PME.Tests.Adapter
{
    [Collection("ProcessState")]
    public class AdapterTests
    {
        /// <summary>
        /// Default case: a Pme.Install call whose result holds one Installation action with guid
        /// g1, which matches the guid=g1 parameter the tests pass.
        /// </summary>
        private static JsonRpc20Response Adapt(params string[] parameters) =>
            Adapt("Pme.Install", new StartActionsResult { Actions = new List<Action> { new Action { Guid = "g1", ActionType = ActionType.Installation } } }, parameters);

        private static JsonRpc20Response Adapt(string method, object result, params string[] parameters)
        {
            var logger = new MspLogT<MspLogTypePmeAdapter>();
            var adapter = new PME.Adapter.Adapter(logger, new ActionPersistenceProvider(logger), new FileIoUtility(logger), null);
            return adapter.AdaptResponse(new JsonRpc20Request(method, parameters), new JsonRpc20Response("7", result));
        }

        /// <summary>
        /// Reads FileName by reflection because each adapter returns a different result type and
        /// the test has no shared type to cast to; a result without that property makes GetProperty
        /// return null, and the GetValue call then throws.
        /// </summary>
        private static string FileName(JsonRpc20Response response) =>
            (string)response.Result.GetType().GetProperty("FileName").GetValue(response.Result);

        [Fact]
        public void AdaptResponse_ChoosesRmmByDefault_NCentralByName_AndRefusesAnUntrustedClientType()
        {
            using (var scope = new ProcessStateScope())
            {
                // The Rmm result is told where to write through outputFileName, so its file lands
                // in the scope's temp folder and is removed with it on Dispose.
                var rmmFile = Path.Combine(scope.Folder, "install.xml");

                var rmm = Adapt("guid=g1", "outputFileName=" + rmmFile);
                var nCentral = Adapt("guid=g1", "ClientAdapter=NCentralAdapter");
                // ClientAdapterType names an arbitrary type. The test expects no adapter to be
                // built from it and the original StartActionsResult to come back as it was.
                var refused = Adapt("guid=g1", "ClientAdapterType=System.String, mscorlib");

                Assert.Equal("PME.Adapter.Model.Rmm.AdaptedResult", rmm.Result.GetType().FullName);
                Assert.Equal(rmmFile, FileName(rmm));
                Assert.Contains("g1", File.ReadAllText(rmmFile));
                Assert.Equal("PME.Adapter.Model.NCentral.NCentralActionsResult", nCentral.Result.GetType().FullName);
                // No output name was given for this case, so its path comes from the result itself
                // and the file is deleted by hand, outside the scope's cleanup.
                Assert.Contains("<Guid>g1</Guid>", File.ReadAllText(FileName(nCentral)));
                File.Delete(FileName(nCentral));
                Assert.IsType<StartActionsResult>(refused.Result);
            }
        }

        [Fact]
        public void NCentralAdapter_TakesAScanRowWithoutDataProviderTypeAsNotThirdParty()
        {
            // The row holds only Guid and Title and has no DataProviderType field. The test
            // expects the patch file to mark it as not third party.
            var row = new MetadataRow { Fields = new Dictionary<string, object> { ["Guid"] = "g1", ["Title"] = "Update" } };

            var scan = Adapt("Pme.StartScan", new StartScanResult { Data = new List<MetadataRow> { row } }, "ClientAdapter=NCentralAdapter");

            var file = FileName(scan);
            var patches = File.ReadAllText(file);
            File.Delete(file);
            Assert.Contains("<IsThirdParty>false</IsThirdParty>", patches);
        }
    }
}
