/*
 * Builds WUA metadata rows from offline WUA metadata rows. It takes a cancellation token, a user
 * locale, a search criteria string and a flag for ignoring update history, and returns the rows as
 * a list.
 */
using System.Collections.Generic;
using System.Threading;
using PME.QueryManager.DataProviders.WuaDataProvider;

namespace PME.QueryManager.WuaOffline
{
   public interface IWuaOfflineEngine
   {
      IList<WuaMetadataRow> GetData(CancellationToken           cancellationToken,
                                    IEnumerable<WuaOfflineMetadataRow> wuaOfflineMetadata,
                                    uint                        userLocale,
                                    string                      searchCriteria,
                                    bool                        ignoreHistory);
   }
}
