/*
 * Picks the update most likely to have made a Windows Update Agent scan run out of memory.
 * Patterns come from the repository file through GetData. They are narrowed to those whose
 * ProductGuid and Architecture are empty or match this device, ignoring case. Each candidate's
 * title is then tested against the remaining regular expressions, and the newest match that is not
 * superseded wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Core.WsusProductsLookup;

namespace PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider
{
    /// <summary>
    /// Reads the troublemaker patterns (OomTroublemakerPatterns.xml, root OomTroublemakerPatterns)
    /// from the monthly repository and keeps those that apply to this device's product and
    /// architecture.
    /// </summary>
    public class OomTroubleMakerPatternProvider : AbstractRepositoryProvider<OomTroublemakerPattern>, IOomTroubleMakerPatternProvider
    {
        private const string FullClassName = "PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider.OomTroubleMakerPatternProvider";
        private readonly IOsUtility _osUtility;
        private readonly IWsusProductsLookup _wsusProductsLookup;

        public OomTroubleMakerPatternProvider(IMspLog logger, IDownloadUtility downloadUtility, IOsUtility osUtility,
            IWsusProductsLookup wsusProductsLookup, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
            _osUtility = osUtility;
            _wsusProductsLookup = wsusProductsLookup;
        }

        protected override string RepositoryGuid => RepositoryGuids.MonthlyMetadata;

        protected override string InnerFileName => "OomTroublemakerPatterns.xml";

        protected override string XmlRoot => "OomTroublemakerPatterns";

        /// <summary>
        /// The newest candidate that is not superseded and whose title matches a pattern of this
        /// device gives its Guid; no match, or patterns that cannot be read, give null.
        /// </summary>
        public string GuessOomTroublemaker(IEnumerable<OomCandidate> candidates)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GuessOomTroublemaker()");
            List<OomTroublemakerPattern> patterns;
            try
            {
                // A device with no product id gives an empty string, so only patterns with an
                // empty ProductGuid pass the first filter.
                var productGuid = _wsusProductsLookup.GetDeviceProductId()?.ToString() ?? string.Empty;
                var architecture = _osUtility.GetArchitecture();
                // ToList runs both filters inside the try, so a failure in GetData or in the
                // filtering is logged and gives null instead of leaving the method.
                patterns = GetData()
                    .Where(p => string.IsNullOrEmpty(p.ProductGuid) || string.Equals(p.ProductGuid, productGuid, StringComparison.OrdinalIgnoreCase))
                    .Where(p => string.IsNullOrEmpty(p.Architecture) || string.Equals(p.Architecture, architecture, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch (Exception e)
            {
                _logger.Error($"{FullClassName}.GuessOomTroublemaker => patterns couldn't be read", e);
                return null;
            }

            // A null title is matched as an empty string. If no pattern is left, nothing matches
            // and null is returned. For two matching candidates, one older and one newer, the
            // newer one's Guid is returned. A superseded candidate never counts, even when it is
            // newer.
            var troublemaker = candidates
                .Where(c => !c.IsSuperseded && patterns.Any(p => Regex.IsMatch(c.Title ?? string.Empty, p.TitlePattern)))
                .OrderByDescending(c => c.ReleaseDate)
                .FirstOrDefault();
            _logger.Debug($"Exit  <<< {FullClassName}.GuessOomTroublemaker(), returns {troublemaker?.Guid}");
            return troublemaker?.Guid;
        }
    }
}
