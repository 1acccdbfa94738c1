/*
 * Groups error, warning and message text lists with a file name; the lists start as null unless a
 * caller assigns them.
 */
using PME.Contracts.QueryManager;
using System.Collections.Generic;

namespace PME.Adapter.Model.NCentral
{
    public class NCentralScanResult
    {
        public List<string> Errors { get; set; }

        public List<string> Warnings { get; set; }

        public List<string> Messages { get; set; }

        public string FileName { get; set; }
    }
}
