using ElsaLor.Core.Instruments;
using ElsaLor.Options;

namespace ElsaLor.Live.Reconciliation;

/// <summary>
/// Whether a contract is in this strategy's declared reconciliation
/// world (DESIGN.md §24.5.5, Cohesion #2).
/// </summary>
/// <remarks>
/// Two predicates over the same rule, because two vocabularies meet the
/// rule: the engine's instruments and the broker's own raw fields. One
/// source for both, so the guards, the report, and the entitlement
/// derivation cannot disagree about what belongs to the strategy.
/// </remarks>
public static class LiveUniverse
{
    /// <summary>
    /// An engine instrument, in the session's run universe (§24.5.5):
    /// the underlying equity by symbol, or an option whose root is
    /// among the declared roots.
    /// </summary>
    public static bool Contains(IInstrument instrument, OptionUnderlying underlying)
        => instrument switch
        {
            EquityInstrument equity => string.Equals(
                equity.Symbol, underlying.Symbol, StringComparison.Ordinal),
            OptionContract option => underlying.Roots.Contains(option.Root),
            _ => false,
        };

    /// <summary>
    /// The broker's raw fields: an option by its trading class among
    /// the declared roots, anything else by symbol.
    /// </summary>
    public static bool Contains(
        string secType, string symbol, string tradingClass, OptionUnderlying underlying)
        => secType == "OPT"
            ? underlying.Roots.Contains(new Root(tradingClass))
            : string.Equals(symbol, underlying.Symbol, StringComparison.Ordinal);
}
