namespace ElsaLor.Live;

/// <summary>
/// The operator's exit decision, carried from the dashboard's stop buttons to the run. A plain stop keeps whatever
/// positions are open; <see cref="RequestFlatten"/> asks the run to close every standing position before it ends.
/// It is an event, not a setting: set once and read once when the run has stopped — so a flatten that arrives after
/// the run already ended asks for nothing.
/// </summary>
public sealed class LiveStopRequest
{
    /// <summary>
    /// Held as an int so Interlocked can set it: 0 keeps positions and 1 flattens. Nothing resets
    /// it, so a second press changes nothing.
    /// </summary>
    private int _flatten;

    /// <summary>
    /// Ask the run, once it has stopped, to flatten what it holds.
    /// Atomic, so a double press needs no coordination.
    /// </summary>
    public void RequestFlatten() => Interlocked.Exchange(ref _flatten, 1);

    /// <summary>True when an exit was asked for — the run closes its book instead of ending with it open.</summary>
    public bool FlattenOnStop => Volatile.Read(ref _flatten) == 1;
}
