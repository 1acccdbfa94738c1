/*
 * Checks the JSON-RPC 2.0 replies of the server wrapper: Pme.Ping echoes the request id with
 * result OK, Pme.Version returns a fixed version string, and an unknown method gets an error.
 */
using Newtonsoft.Json.Linq;
using PME.RpcServerApiWrapper;
using Xunit;

namespace PME.Tests.RpcServerApiWrapper
{
    /// <summary>
    /// xUnit runs tests sharing this collection name one at a time, so these never run in parallel
    /// with ScanJobsTests.
    /// </summary>
    [Collection("ProcessState")]
    public class PmeRpcServerApiWrapperTests
    {
        private static JObject Execute(string request) => JObject.Parse(new PmeRpcServerApiWrapper().Execute(request));

        [Fact]
        public void Execute_AnswersPingAndVersion_AndMethodNotFoundForAnUnknownMethod()
        {
            using (new ProcessStateScope())
            {
                var ping = Execute("{\"jsonrpc\":\"2.0\",\"id\":\"1\",\"method\":\"Pme.Ping\"}");
                var version = Execute("{\"jsonrpc\":\"2.0\",\"id\":\"2\",\"method\":\"Pme.Version\"}");
                var unknown = Execute("{\"jsonrpc\":\"2.0\",\"id\":\"3\",\"method\":\"Pme.Nothing\"}");

                Assert.Equal("1", (string)ping["id"]);
                Assert.Equal("OK", (string)ping["result"]);
                Assert.Equal("2.3.0.5120", (string)version["result"]);
                // -32601 is the JSON-RPC 2.0 "method not found" code; the error data carries the
                // unknown method name.
                Assert.Equal(-32601, (int)unknown["error"]["code"]);
                Assert.Equal("Pme.Nothing", (string)unknown["error"]["data"]);
                Assert.Null(unknown["result"]);
            }
        }
    }
}
