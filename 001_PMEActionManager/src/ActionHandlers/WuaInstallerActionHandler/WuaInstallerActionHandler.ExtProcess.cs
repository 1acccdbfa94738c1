using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PME.Contracts.ActionManager;
using PME.QueryManager.Utilities;

namespace PME.ActionManager.ActionHandlers.WuaInstallerActionHandler
{
    internal partial class WuaInstallerActionHandler
    {
        #region Ext-process

        /// <summary>
        /// Applies the parameters written by GetExtProcessInputParams inside the external process;
        /// the keys must match. The actions arrive as JSON, the download timeout as ticks and the
        /// kill time as a file time (0 for none).
        /// </summary>
        private void ProcessExtProcessInputParams(Dictionary<string, object> inputParams)
        {
            inputParams.Dump(_logger, $"{ClassName}.{nameof(ProcessExtProcessInputParams)} => input parameters");
            ActionsWithMetadata.AddRange(JToken.FromObject(inputParams["ActionsWithMetadata"]).ToObject<List<ActionWithMetadata>>());
            IncludePotentiallySupersededUpdates = Convert.ToBoolean(inputParams[nameof(IncludePotentiallySupersededUpdates)]);
            PreferredUpdateServices = Convert.ToString(inputParams[nameof(PreferredUpdateServices)]);
            SearchForUpdatesOnline = Convert.ToBoolean(inputParams[nameof(SearchForUpdatesOnline)]);
            UserLocale = Convert.ToUInt32(inputParams[nameof(UserLocale)]);
            OnlyUseWsus = Convert.ToBoolean(inputParams[nameof(OnlyUseWsus)]);
            CanBypassProxyCache = Convert.ToBoolean(inputParams[nameof(CanBypassProxyCache)]);
            DownloadTimeout = TimeSpan.FromTicks(Convert.ToInt64(inputParams[$"{nameof(DownloadTimeout)}Ticks"]));
            var killTime = Convert.ToInt64(inputParams["KillTime"]);
            _killTime = killTime == 0 ? (DateTime?)null : DateTime.FromFileTime(killTime);
        }

        #endregion
    }
}
