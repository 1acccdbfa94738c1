/*
 * JSON-RPC method names, each prefixed with "Pme.". All nineteen are const, so their text is
 * copied into every assembly that compiles against them. Renaming one means rebuilding those
 * callers, and clients that still send the old text no longer match. Each value must equal,
 * character for character, the method name a client sends.
 */
namespace PME.Contracts.Common
{
    public static class JsonRpcPmeMethodName
    {
        public const string Ping = "Pme.Ping";
        public const string Version = "Pme.Version";
        public const string GetLatestVersion = "Pme.GetLatestVersion";
        public const string Maintenance = "Pme.Maintenance";
        public const string StartScan = "Pme.StartScan";
        public const string StopAllScans = "Pme.StopAllScans";
        public const string PreDownload = "Pme.PreDownload";
        public const string Install = "Pme.Install";
        public const string Uninstall = "Pme.Uninstall";
        public const string StopAllRemediationActions = "Pme.StopAllRemediationActions";
        public const string StopAllScansAndRemediationActions = "Pme.StopAllScansAndRemediationActions";
        public const string SetProxyServer = "Pme.SetProxyServer";
        public const string SetProxyCredentials = "Pme.SetProxyCredentials";
        public const string SetNoProxy = "Pme.SetNoProxy";
        public const string SetProxyCacheService = "Pme.SetProxyCacheService";
        public const string SetNoProxyCacheService = "Pme.SetNoProxyCacheService";
        public const string SetSISServerUrl = "Pme.SetSISServerUrl";
        public const string SetPatchProfile = "Pme.SetPatchProfile";
        public const string GetLatestPatchPrerequisite = "Pme.GetLatestPatchPrerequisite";

    }
}
