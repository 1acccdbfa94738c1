/*
 * Latest available version and its installer, both as plain strings.
 */
namespace PME.Contracts.Common
{
    public class GetLatestVersionResult
    {
        public string LatestVersion { get; set; }
        public string LatestVersionInstaller { get; set; }
    }
}
