// Stand-in for Windows' Update Agent API (WUApiLib): the service manager, listing and registering
// the catalogue's update services.
using System;
using System.Linq;
using System.Xml.Linq;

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

        /// <summary>
        /// Adds the service, without a URL, to the catalogue's services (writing out the default
        /// ones first when the catalogue names none).
        /// </summary>
        public void AddService2(string serviceID, int flags, string authorizationCabPath)
        {
            var known = Catalogue.ReadServices();
            if (known.Any(s => string.Equals(s.ServiceID, serviceID, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            Catalogue.Change(root =>
            {
                var services = root.Element("Services");
                if (services == null)
                {
                    services = new XElement("Services", known.Select(s => new XElement("Service",
                        new XAttribute("ServiceID", s.ServiceID),
                        s.ServiceUrl == null ? null : new XAttribute("ServiceUrl", s.ServiceUrl))));
                    root.Add(services);
                }
                services.Add(new XElement("Service", new XAttribute("ServiceID", serviceID)));
            });
        }
    }
}
