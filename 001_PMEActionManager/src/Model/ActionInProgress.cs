using System;
using System.Threading;

namespace PME.ActionManager.Model
{
    /// <summary>
    /// One registered StartActions run: the token source that stops it.
    /// </summary>
    public class ActionInProgress : IDisposable
    {
        public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        public void Dispose()
        {
            CancellationTokenSource.Dispose();
        }
    }
}
