using System;
using System.Threading;

namespace PME.QueryManager.Model
{
    /// <summary>
    /// One registered scan: the token source that stops it.
    /// </summary>
    public class ScanInProgress : IDisposable
    {
        public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        public void Dispose()
        {
            CancellationTokenSource.Dispose();
        }
    }
}
