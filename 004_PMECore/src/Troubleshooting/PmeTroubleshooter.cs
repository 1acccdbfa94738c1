/*
 * GetConnectionException reads the direct-access flag from the administration configuration and
 * the probe endpoints from the appliance configuration, then chooses an exception from the two.
 * CanConnect tries a TCP connection to one probe. Any stops at the first probe that answers, so
 * later probes are not tried. Each call reads the configuration again and opens fresh connections.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.Ncentral;

namespace PME.Core.Troubleshooting
{
    /// <summary>
    /// Finds out why a scan could not connect: direct access to the Internet is off (the cache
    /// agent may not bypass the probe) and the appliance configuration names no probe, or the
    /// probe named there does not answer.
    /// </summary>
    public class PmeTroubleshooter : IPmeTroubleshooter
    {
        private const string FullClassName = "PME.Core.Troubleshooting.PmeTroubleshooter";
        /// <summary>
        /// Each probe gets at most five seconds, so three probes that never answer add up to about
        /// fifteen seconds.
        /// </summary>
        private static readonly TimeSpan ProbeConnectTimeout = TimeSpan.FromSeconds(5);
        private readonly IMspLog _logger;
        private readonly IAdministration _administration;
        private readonly IApplianceConfigProvider _applianceConfigProvider;

        public PmeTroubleshooter(IMspLog logger, IAdministration administration, IApplianceConfigProvider applianceConfigProvider)
        {
            _logger = logger;
            _administration = administration;
            _applianceConfigProvider = applianceConfigProvider;
        }

        /// <summary>
        /// Pme009NoProbeIsSetUpException, Pme010CannotConnectToProbeException, or null when neither
        /// explains the failure.
        /// </summary>
        public PmeException GetConnectionException()
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetConnectionException()");
            // Only the ninth out value, the direct-access flag, is used.
            _administration.GetConfiguration(out _, out _, out _, out _, out _, out _, out _, out _, out var directAccessEnabled, out _);
            // A missing configuration, missing endpoints or missing Items all become null here and
            // are treated like an empty list.
            var probes = _applianceConfigProvider.GetConfig()?.ProbeRepositoryEndpoints?.Items;
            PmeException result = null;
            // With no probes but direct access on, the result stays null, because the cache agent
            // can bypass the probe.
            if (probes == null || !probes.Any())
            {
                if (!directAccessEnabled)
                {
                    result = new Pme009NoProbeIsSetUpException();
                }
            }
            else if (!probes.Any(p => CanConnect(p.Host, p.Port)))
            {
                // Reached only when at least one probe is listed and none answers; direct access
                // is not considered here.
                result = new Pme010CannotConnectToProbeException();
            }
            _logger.Debug($"Exit  <<< {FullClassName}.GetConnectionException(), returns {result?.PmeCode ?? "null"}");
            return result;
        }

        private bool CanConnect(string host, string port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Wait returns false when the time runs out, and Connected confirms that the
                    // socket really connected. A refused connection makes Wait throw an
                    // AggregateException, and a port that is not a number makes int.Parse throw.
                    // Both are caught below.
                    return client.ConnectAsync(host, int.Parse(port)).Wait(ProbeConnectTimeout) && client.Connected;
                }
            }
            catch (Exception e)
            {
                // Any failure counts as unreachable, so the next probe is tried.
                _logger.Warn($"{FullClassName}.CanConnect => probe {host}:{port} is unreachable: {e.Message}");
                return false;
            }
        }
    }
}
