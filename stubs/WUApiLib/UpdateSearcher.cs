// Stand-in for Windows' Update Agent API (WUApiLib): the searcher, which picks the catalogue's
// updates that meet the search criteria and reads the catalogue's history.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WUApiLib
{
    /// <summary>
    /// Searches the catalogue.
    /// </summary>
    internal class UpdateSearcher : IUpdateSearcher
    {
        public ServerSelection ServerSelection { get; set; } = ServerSelection.ssDefault;
        public string ServiceID { get; set; } = "00000000-0000-0000-0000-000000000000";
        public bool Online { get; set; } = true;
        public bool IncludePotentiallySupersededUpdates { get; set; }

        /// <summary>
        /// The top-level updates that meet the criteria; without IncludePotentiallySupersededUpdates,
        /// those another catalogue update supersedes are left out.
        /// </summary>
        public ISearchResult Search(string criteria)
        {
            var matches = SearchCriteria.Parse(criteria);
            var updates = Catalogue.ReadUpdates();
            var superseded = new HashSet<string>(
                updates.SelectMany(u => u.SupersededUpdateIDs.Cast<string>()), StringComparer.OrdinalIgnoreCase);
            var found = new UpdateCollection();
            foreach (var update in updates.Where(matches))
            {
                if (IncludePotentiallySupersededUpdates || !superseded.Contains(update.Identity.UpdateID))
                {
                    found.Add(update);
                }
            }
            return new SearchResult(found);
        }

        public int GetTotalHistoryCount() => Catalogue.ReadHistory().Count;

        public IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count)
        {
            return new UpdateHistoryEntryCollection(Catalogue.ReadHistory().Skip(startIndex).Take(count));
        }
    }

    internal class SearchResult : ISearchResult
    {
        public SearchResult(UpdateCollection updates)
        {
            Updates = updates;
        }

        public OperationResultCode ResultCode => OperationResultCode.orcSucceeded;
        public UpdateCollection Updates { get; }
        public IUpdateExceptionCollection Warnings { get; } = new UpdateExceptionCollection(Enumerable.Empty<IUpdateException>());
    }
}
