// Replacement of the maker's file checks contract (MspPlatform.Contracts.Common.Utility.IFileIoUtility):
// the members the project calls.
namespace MspPlatform.Contracts.Common.Utility
{
    /// <summary>
    /// File hashing and trust checks.
    /// </summary>
    public interface IFileIoUtility
    {
        /// <summary>
        /// The SHA-1 of the file as lower-case hex; null when the file cannot be read.
        /// </summary>
        string ComputeFileHashSha1(string path);

        /// <summary>
        /// True when the file carries a valid, trusted Authenticode signature of the company.
        /// </summary>
        bool VerifyCompanyTrust(string assemblyPath);

        /// <summary>
        /// True when the SHA-256 of the file matches one of the given checksums.
        /// </summary>
        bool VerifyFileChecksums(string path, string sha256, string esha256);

        /// <summary>
        /// True when the file carries a valid, trusted Authenticode signature.
        /// </summary>
        bool VerifyWinTrust(string path);
    }
}
