using ElsaLor.Core.Instruments;
using ElsaLor.Options;

namespace ElsaLor.Live.Reconciliation;

/// <summary>
/// What the account legitimately held before this live run opened
/// anything, and the universe the run is willing to see at all
/// (DESIGN.md §24.5).
/// </summary>
/// <remarks>
/// Set once at the opening refresh, frozen thereafter, and never a
/// source of truth for held — it records only what guards must
/// subtract and align against. Passed as ``None`` (empty positions, no
/// underlying) it expects nothing: the conservative default, and what
/// a test reconciling fully-simulated state uses.
/// </remarks>
public sealed record AccountBaseline(
    IReadOnlyDictionary<IInstrument, int> Opening,
    OptionUnderlying? Underlying)
{
    /// <summary>
    /// Whether an instrument is in the session's run universe
    /// (§24.5.5); with no underlying declared, every instrument is.
    /// </summary>
    public bool InScope(IInstrument instrument)
        => Underlying is null || LiveUniverse.Contains(instrument, Underlying);

    /// <summary>
    /// The account's holdings on this instrument at open; zero when
    /// the refresh was flat or never happened.
    /// </summary>
    public int OpeningFor(IInstrument instrument)
        => Opening.TryGetValue(instrument, out int quantity) ? quantity : 0;

    /// <summary>
    /// Expects nothing (§24.5.2's conservative default).
    /// </summary>
    public static readonly AccountBaseline None = new(
        new Dictionary<IInstrument, int>(),
        null);
}
