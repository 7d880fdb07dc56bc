/*
 * Disposable handle that runs a cleanup action when disposed.
 */
using System;
using System.Threading;

namespace ElsaLor.Live.InteractiveBrokers.Client;

internal sealed class PnlSubscription : IDisposable
{
    private Action? onDispose;
    public PnlSubscription(Action onDispose) => this.onDispose = onDispose;
    /// <summary>
    /// The atomic swap to null means repeated or concurrent calls run the action at most once.
    /// </summary>
    public void Dispose() { Interlocked.Exchange(ref onDispose, null)?.Invoke(); }
}
