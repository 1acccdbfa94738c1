/*
 * Shared state for data providers during one scan. Data and Errors are fixed lists created here
 * for providers to append to. The context also carries the token and the detection mode, which
 * defaults to Online.
 */
using System.Collections.Generic;
using System.Threading;
using PME.Contracts.Common;

namespace PME.Contracts.QueryManager.DataProviders
{
    public class DataProviderContext
    {
        public IList<MetadataRow> Data { get; } = new List<MetadataRow>();
        public IList<ScanError> Errors { get; } = new List<ScanError>();
        public CancellationToken CancellationToken { get; set; }
        public DetectionMode DetectionMode { get; set; }

        public DataProviderContext(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }
    }
}
