namespace ElsaLor.ErrorTracking;

using System;
using System.Threading.Tasks;

/// <summary>
/// A destination for captured errors.
/// </summary>
internal interface IErrorSink : IAsyncDisposable
{
    /// <summary>
    /// Synchronous so it can be called from crash handlers.
    /// </summary>
    void Send(TrackedError error);

    /// <summary>
    /// Completes once queued errors are delivered.
    /// </summary>
    Task FlushAsync();
}
