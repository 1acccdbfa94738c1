/*
 * Holds patch profile settings with defaults: no detection method, patch management and
 * proxy-cache bypass enabled, and a one-second timeout.
 */
namespace PME.RpcServerApiWrapper.Model
{
public class PatchProfile
{
public string DetectionMethod { get; set; } = null;
public bool PatchManagementEnabled { get; set; } = true;
public bool CanBypassProxyCache { get; set; } = true;
public int BypassProxyCacheServiceTimeoutSeconds { get; set; } = 1;
}
}
