/*
 * Points a Windows Update Agent searcher at one of the update services registered with the
 * session. SetPreferredUpdateService either forces the WSUS service or walks a comma-separated
 * list of service IDs in order. It uses FindService to locate each service by case-insensitive ID
 * and SetSearcherService to apply it, and the first service that is applied ends the walk.
 * SetSearcherService sets the searcher's ServiceID and, for the Windows, Microsoft and Wsus IDs,
 * its ServerSelection. Services that are missing or refused are logged and skipped.
 */
using System;
using MspPlatform.Contracts.Logging;
using WUApiLib;

namespace PME.Core.Wua
{
    public class WuaUtilities
    {
        private const string ClassName = "WuaUtilities";
        /// <summary>
        /// Nothing is returned; whether a service was set shows only in the log and on the searcher
        /// itself.
        /// </summary>
        public static void SetPreferredUpdateService(IMspLog logger, IUpdateSession3 session, IUpdateSearcher searcher,
            bool isPmDisabled, string preferredUpdateServiceList, bool onlyUseWsus, bool isUsingWsus)
        {
            logger.Debug("Enter >>> WuaUtilities.SetPreferredUpdateService()");

            if (isPmDisabled)
            {
                logger.Info("PM is disabled, not setting preferred update service");
                return;
            }
            var retVal = false;
            var serviceManager = (IUpdateServiceManager2)session.CreateUpdateServiceManager();
            var services = serviceManager.Services;

            // If OnlyUseWsus flag is set, then use WSUS ignoring any other setting (fail if no WSUS service)
            if (onlyUseWsus)
            {
                // Under OnlyUseWsus the preference list is ignored. If isUsingWsus is false,
                // SetSearcherService refuses WSUS, so the searcher keeps its current service and
                // the log reports False.
                var service = FindService(services, UpdateServiceId.Wsus, logger);
                if (service == null)
                {
                    logger.Error($"{ClassName}.SetPreferredUpdateService => [OnlyUseWsus is set] Missing configuration of WSUS. Check appropriate GPO settings: 'Microsoft update service location'");
                    return;
                }
                retVal = SetSearcherService(searcher, service, logger, isUsingWsus);
                logger.Info($"{ClassName}.SetPreferredUpdateService => [OnlyUseWsus is set] Preferred WSUS service set: [{retVal}]");
                return;
            }

            // With no registered services nothing is changed and the preference list is not read.
            if (services != null && services.Count > 0)
            {
                // IDs are used exactly as split, without trimming, so they must be listed without
                // spaces around the commas to match.
                var serviceIdList = preferredUpdateServiceList.Split(new[] { ',' });

                var i = 0;
                // The loop stops at the first service that is applied. A service that exists but
                // is refused, such as WSUS when isUsingWsus is false, lets the next ID be tried.
                while (i < serviceIdList.Length && !retVal)
                {
                    var serviceId = serviceIdList[i++];
                    var service = FindService(services, serviceId, logger);
                    if (service != null)
                    {
                        retVal = SetSearcherService(searcher, service, logger, isUsingWsus);
                    }
                }

                if (retVal)
                {
                    logger.Info($"WUA Update Service set to {searcher.ServiceID}, ServerSelection = {searcher.ServerSelection}");
                }
            }

            // The early returns above skip this exit log.
            logger.Debug("Exit  <<< WuaUtilities.SetPreferredUpdateService()");
        }

        private static IUpdateService FindService(IUpdateServiceCollection services, string serviceId, IMspLog logger)
        {
            logger.Debug($"Enter >>> WuaUtilities.FindService(\"{serviceId}\")");
            IUpdateService retVal = null;
            if (services != null && services.Count > 0)
            {
                var i = 0;
                // Linear scan that stops at the first service whose ID matches case-insensitively;
                // when none matches, or the collection is empty, a warning is logged and null is
                // returned.
                while (i < services.Count && retVal == null)
                {
                    var service = services[i++];
                    if (string.Compare(serviceId, service.ServiceID, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        retVal = service;
                    }
                }
            }

            if (retVal == null)
            {
                logger.Warn("Cannot find service " + serviceId);
            }

            logger.Debug($"Exit  <<< {ClassName}.FindService(\"{serviceId}\"), returns {retVal}");
            return retVal;
        }

        private static bool SetSearcherService(IUpdateSearcher searcher, IUpdateService service, IMspLog logger, bool isUsingWsus)
        {
            logger.Debug($"Enter >>> {ClassName}.SetSearcherService({service})");
            var retVal = false;
            try
            {
                // Any ID other than the three known ones only has its ServiceID set and keeps the
                // searcher's previous ServerSelection.
                switch (service.ServiceID)
                {
                    case UpdateServiceId.Windows:
                        searcher.ServiceID = service.ServiceID;
                        // Windows Update with a URL is treated as a custom server (ssOthers);
                        // without a URL it uses the default Windows Update selection.
                        searcher.ServerSelection = service.ServiceUrl != null ? ServerSelection.ssOthers : ServerSelection.ssWindowsUpdate;
                        retVal = true;
                        break;

                    case UpdateServiceId.Microsoft:
                        // Microsoft Update is applied only when the service reports a URL;
                        // otherwise it is refused and the caller moves on to the next ID.
                        if (service.ServiceUrl != null)
                        {
                            searcher.ServiceID = service.ServiceID;
                            searcher.ServerSelection = ServerSelection.ssOthers;
                            retVal = true;
                        }
                        else
                        {
                            logger.Warn($"Cannot set searcher service to {service.ServiceID}, ServiceUrl is null");
                        }
                        break;

                    case UpdateServiceId.Wsus:
                        // Check if we should use WSUS server
                        if (isUsingWsus)
                        {
                            // WSUS is applied as the managed server only when the caller says WSUS
                            // is in use.
                            searcher.ServiceID = service.ServiceID;
                            searcher.ServerSelection = ServerSelection.ssManagedServer;
                            retVal = true;
                        }
                        else
                        {
                            logger.Warn($"Cannot set searcher service to {service.ServiceID}, WSUS server is not turned on");
                        }
                        break;

                    default:
                        searcher.ServiceID = service.ServiceID;
                        retVal = true;
                        break;
                }
            }
            catch (Exception x)
            {
                // Errors while setting the searcher are logged and give false, but a ServiceID
                // assigned before the exception stays in place.
                logger.Error($"Error when setting WUA searcher service to {service.ServiceID}", x);
            }
            logger.Debug($"Exit  <<< {ClassName}.SetSearcherService(\"{service}\"), returns {retVal}");
            return retVal;
        }
    }
}
