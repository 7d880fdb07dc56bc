using System.Runtime.InteropServices;

namespace ElsaLor.Cli;

/// <summary>
/// Bridges POSIX termination signals into a cancellation source for the live run.
/// </summary>
/// <remarks>
/// Cancelling the signal's default handling lets the run wind down and close the
/// broker cleanly instead of the process ending at once.
/// </remarks>
public static class LiveStopSignal
{
    /// <summary>
    /// Returns a token that cancels when the host receives SIGTERM or SIGINT, and an
    /// <see cref="IDisposable"/> that removes the handlers and the linked source.
    /// </summary>
    public static (CancellationToken Token, IDisposable Registration) LinkedToken(CancellationToken outer)
    {
        // The linked source also cancels when outer does, so the returned token covers both.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);

        // Setting ctx.Cancel keeps the default handling from ending the process.
        // The registrations are disposed when the run ends.
        var term = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM, ctx =>
            {
                ctx.Cancel = true;
                cts.Cancel();
            });

        var int_ = PosixSignalRegistration.Create(
            PosixSignal.SIGINT, ctx =>
            {
                ctx.Cancel = true;
                cts.Cancel();
            });

        // The source is listed last, so both handlers are removed before the source they cancel is
        // disposed.
        return (cts.Token, new CompositeDisposable(term, int_, cts));
    }

    private sealed class CompositeDisposable : IDisposable
    {
        private readonly IDisposable[] _items;

        public CompositeDisposable(params IDisposable[] items) => _items = items;

        public void Dispose()
        {
            foreach (var item in _items)
                item.Dispose();
        }
    }
}
