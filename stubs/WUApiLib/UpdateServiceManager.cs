// Stand-in for Windows' Update Agent API (WUApiLib): the service manager, listing the
// catalogue's update services.
namespace WUApiLib
{
    /// <summary>
    /// Hands out the catalogue's update services.
    /// </summary>
    internal class UpdateServiceManager : IUpdateServiceManager2
    {
        /// <summary>
        /// The services of the catalogue, read now.
        /// </summary>
        public IUpdateServiceCollection Services => new UpdateServiceCollection(Catalogue.ReadServices());
    }
}
