/*
 * Maps an operating system to its WSUS product GUID using a static table that the static
 * constructor fills once. Lookups filter the table by OS version, architecture and server flag,
 * falling back to architecture-neutral entries. Among the candidates, servers are told apart by
 * matching the OS caption, while workstations are chosen by Windows release ID. The device methods
 * read the current machine's details from the injected OS utility and pass them into these
 * lookups. Other members translate between GUIDs, names and ProductMetadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Core.Logging;

namespace PME.Core.WsusProductsLookup
{
    public class WsusProductsLookup : IWsusProductsLookup
    {
        private readonly IMspLog _logger;
        private readonly IOsUtility _osUtility;
        private const string ClassName = "WsusProductsLookup";
        /// <summary>
        /// Release 1903 is the threshold: workstation release IDs below it are treated as absent,
        /// and it is the limit on the last Windows 10 entry in the table.
        /// </summary>
        private static readonly WindowsReleaseId _releaseId1903 = new WindowsReleaseId("1903");

        /// <summary>
        /// Shared by all instances and written only during static construction; AddItem rejects
        /// duplicate GUIDs, so the SingleOrDefault lookups by GUID never see two matches.
        /// </summary>
        private static readonly List<WsusProduct> _list = new List<WsusProduct>();

        /// <summary>
        /// Table order matters wherever FirstOrDefault is used, as in GetProductByName and the
        /// server caption match, because an earlier entry wins there.
        /// </summary>
        static WsusProductsLookup()
        {
            AddItem("5.1", WsusProduct.OSArchitecture.x86, false, "558f4bc3-4827-49e1-accf-ea79fd72d4c9", "Windows XP", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("5.2", WsusProduct.OSArchitecture.x64, false, "4cb6ebd5-e38a-4826-9f76-1416a6f563b0", "Windows XP 64-Bit Edition", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("5.2", WsusProduct.OSArchitecture.Both, true, "dbf57a08-0d5a-46ff-b30c-7715eb9498e9", "Windows Server 2003", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.0", WsusProduct.OSArchitecture.Both, false, "26997d30-08ce-4f25-b2de-699c36a8033a", "Windows Vista", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.0", WsusProduct.OSArchitecture.Both, true, "ba0ae9cc-5f01-40b4-ac3f-50192b5d6aaf", "Windows Server 2008", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.1", WsusProduct.OSArchitecture.Both, true, "fdfe8200-9d98-44ba-a12a-772282bf60ef", "Windows Server 2008 R2", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.1", WsusProduct.OSArchitecture.Both, false, "bfe5b177-a086-47a0-b102-097e4fa1f807", "Windows 7", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.2", WsusProduct.OSArchitecture.Both, true, "a105a108-7c9b-4518-bbbe-73f0fe30012b", "Windows Server 2012", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.2", WsusProduct.OSArchitecture.Both, false, "2ee2ad83-828c-4405-9479-544d767993fc", "Windows 8", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.3", WsusProduct.OSArchitecture.Both, true, "d31bd4c3-d872-41c9-a2e7-231f372588cb", "Windows Server 2012 R2", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("6.3", WsusProduct.OSArchitecture.Both, false, "6407468e-edc7-4ecd-8c32-521f64cee65e", "Windows 8.1", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("10.0", WsusProduct.OSArchitecture.Both, true, "569e8e8f-c6cd-42c8-92a3-efbb20a0f6f5", "Windows Server 2016", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("10.0", WsusProduct.OSArchitecture.Both, false, "a3c2375d-0c8a-42f9-bce0-28333e198407", "Windows 10", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            AddItem("10.0", WsusProduct.OSArchitecture.Both, true, "f702a48c-919b-45d6-9aef-ca4248d50397", "Windows Server 2019", WellKnownProductMetadata.Windows, releaseIdLimit: null);
            // This is the only entry with a release limit, so a version 10.0 workstation gets it
            // instead of plain Windows 10 when its release ID is 1903 or later.
            AddItem("10.0", WsusProduct.OSArchitecture.Both, false, "b3c75dc1-155f-4be4-b015-3f1a91758e52", "Windows 10, version 1903 and later", WellKnownProductMetadata.Windows, releaseIdLimit: _releaseId1903);
        }

        public WsusProductsLookup(IMspLogT<MspLogTypePmeQueryManager> logger, IOsUtility osUtility)
        {
            _logger = logger;
            _osUtility = osUtility;
        }

        /// <summary>
        /// Static, so it needs no instance. An unknown GUID gives null, and each call builds a new
        /// ProductMetadata whose Id is the GUID in its default lowercase hyphenated form.
        /// </summary>
        public static ProductMetadata ConvertToProductMetadata(Guid productGuid)
        {
            ProductMetadata productMetadata = null;
            var wsusProduct = _list.SingleOrDefault(x => x.ProductGuid.Equals(productGuid));
            if (wsusProduct != null)
            {
                productMetadata = new ProductMetadata
                {
                    Id = wsusProduct.ProductGuid.ToString(),
                    Name = wsusProduct.Description,
                    Parent = wsusProduct.Parent
                };
            }
            return productMetadata;
        }

        /// <summary>
        /// With no release ID, a version 10.0 workstation resolves to the plain Windows 10 entry
        /// and never to the 1903-and-later one.
        /// </summary>
        public Guid? GetProductId(NormalizedVersion osVersion, WsusProduct.OSArchitecture architecture, bool isServerPlatform)
        {
            return GetProductIdSpecific(osVersion, architecture, isServerPlatform, releaseId: null);
        }

        public Guid? GetDeviceProductId()
        {
            _logger.Debug($"Enter >>> {ClassName}.GetDeviceProductId()");
            Guid? retVal = null;
            // Only x86 or x64 is derived here; entries marked Both are reached through the
            // fallback in GetProductIdSpecific.
            var architecture = _osUtility.Is64BitWindows() ? WsusProduct.OSArchitecture.x64 : WsusProduct.OSArchitecture.x86;
            var osVersionString = _osUtility.GetOsVersion();
            // An empty OS version string skips the lookup, and the method returns null.
            if (!string.IsNullOrEmpty(osVersionString))
            {
                var osVersion = new NormalizedVersion(osVersionString, 2);
                var isServerPlatform = _osUtility.IsServerPlatform();
                retVal = GetProductId(osVersion, architecture, isServerPlatform);
            }
            _logger.Debug($"Exit  <<< {ClassName}.GetDeviceProductId(), returns {retVal}");
            return retVal;
        }

        public Guid? GetProductIdSpecific(NormalizedVersion osVersion, WsusProduct.OSArchitecture architecture, bool isServerPlatform, WindowsReleaseId releaseId)
        {
            // Exact matches are tried first. For example, a 64-bit Windows 10 workstation finds no
            // x64 entry for 10.0, so the fallback below collects the two Both workstation entries.
            var possibleProducts = _list.Where(x => x.OsVersion.Equals(osVersion) && x.Architecture.Equals(architecture) && x.IsServerVersion.Equals(isServerPlatform)).ToList();
            if (!possibleProducts.Any())
            {
                possibleProducts = _list.Where(x => x.OsVersion.Equals(osVersion) && x.Architecture.Equals(WsusProduct.OSArchitecture.Both) && x.IsServerVersion.Equals(isServerPlatform)).ToList();
            }

            WsusProduct product;
            if (isServerPlatform)
            {
                // Several server entries can share a version; for example, 10.0 has Windows Server
                // 2016 and 2019. The entry whose description appears inside the OS caption is
                // chosen, and a null caption or no match gives null.
                if (possibleProducts.Count > 1)
                {
                    var osCaption = _osUtility.GetOsCaption();
                    product = possibleProducts.FirstOrDefault(x => osCaption != null && osCaption.Contains(x.Description));
                }
                else
                {
                    // With one candidate the caption is not read, and with none the result is
                    // null.
                    product = possibleProducts.FirstOrDefault();
                }
            }
            else
            {
                // logic for backward compatibility
                var workstationReleaseId = (!releaseId.IsNullOrEmpty() && releaseId < _releaseId1903) ? null : releaseId;

                // Candidates are sorted by release limit and the last acceptable one wins. Without
                // a release ID only limit-free entries qualify; with one, entries whose limit is
                // at or below it qualify. Example: a 10.0 workstation at release 1909 gets
                // "Windows 10, version 1903 and later", while one at 1809 is treated as having no
                // release ID and gets "Windows 10".
                product = possibleProducts
                    .OrderBy(x => x.ReleaseIdLimit)
                    .LastOrDefault(x => workstationReleaseId.IsNullOrEmpty() && x.ReleaseIdLimit.IsNullOrEmpty() ||
                                        !workstationReleaseId.IsNullOrEmpty() && x.ReleaseIdLimit <= workstationReleaseId);
            }

            // Null when no table entry fits.
            return product?.ProductGuid;
        }

        public Guid? GetDeviceProductIdSpecific()
        {
            var architecture = _osUtility.Is64BitWindows() ? WsusProduct.OSArchitecture.x64 : WsusProduct.OSArchitecture.x86;
            var osVersionString = _osUtility.GetOsVersion();
            if (!string.IsNullOrEmpty(osVersionString))
            {
                var osVersion = new NormalizedVersion(osVersionString, 2);
                var isServerPlatform = _osUtility.IsServerPlatform();

                WindowsReleaseId releaseId = null;
                var osReleaseId = _osUtility.GetWindows10ReleaseId(_logger);
                // When the OS utility gives no release ID, null is passed on, so only limit-free
                // workstation entries can match.
                if (osReleaseId != null)
                {
                    releaseId = new WindowsReleaseId(osReleaseId);
                }

                return GetProductIdSpecific(osVersion, architecture, isServerPlatform, releaseId);
            }
            return null;
        }

        #region ProductId <=> Name translation

        public WsusProduct GetProductById(string productId)
        {
            // new Guid throws on a null or malformed string instead of returning null.
            var productGuid = new Guid(productId);
            return _list.SingleOrDefault(x => x.ProductGuid.Equals(productGuid));
        }

        public WsusProduct GetProductByName(string name)
        {
            // The name must equal a description exactly and case-sensitively, and the first match
            // in table order is returned.
            var retVal = _list.FirstOrDefault(x => x.Description.Equals(name));
            if (retVal == null)
            {
                _logger.Warn($"{ClassName}.GetProductByName => Unknown product '{name}'");
                return null;
            }
            return retVal;
        }

        #endregion ProductId <=> Name translation

        protected static void AddItem(string osVersion, WsusProduct.OSArchitecture architecture, bool isServerVersion, string productId, string description, ProductMetadata parentProductMetadata, WindowsReleaseId releaseIdLimit)
        {
            // Guid.Parse throws on a malformed ID; during static construction that would make the
            // whole type unusable.
            var productGuid = Guid.Parse(productId);
            AddItem(new WsusProduct(new NormalizedVersion(osVersion), architecture, isServerVersion, productGuid, description, parentProductMetadata, releaseIdLimit));
        }

        protected static void AddItem(WsusProduct item)
        {
            // A duplicate GUID throws here instead of adding a second entry.
            if (_list.Any(x => x.ProductGuid.Equals(item.ProductGuid)))
            {
                throw new ArgumentException("Duplicated product guid", nameof(WsusProduct.ProductGuid));
            }
            _list.Add(item);
        }
    }
}
