using ElsaLor.Core.Instruments;
using ElsaLor.Options;

namespace ElsaLor.Live.Reconciliation;

/// <summary>
/// The value a contract carries at expiry, as a function of the underlying's settlement
/// price. For an option it is the standard intrinsic-value formula — a call pays
/// max(0, S − K), a put max(0, K − S) — which is exact at expiry: there is no time
/// value left to account for. For anything else it is zero; reconciliation only
/// settles what it can price.
/// </summary>
public static class SettlementPricing
{
    /// <param name="instrument">The expired contract.</param>
    /// <param name="underlyingPrice">
    /// The underlying's settlement price at expiry — for an index, the
    /// settlement-computation "special opening quotation", published to the feed's
    /// historical store before the expiry's end-of-day summary. It is the price the
    /// option will actually settle to, and notably not the last traded level of the
    /// underlying that day.
    /// </param>
    public static decimal Intrinsic(IInstrument instrument, decimal underlyingPrice) =>
        instrument is OptionContract { Right: Right.Call } call
            ? Math.Max(0m, underlyingPrice - call.Strike)
            : instrument is OptionContract put
                ? Math.Max(0m, put.Strike - underlyingPrice)
                : 0m;
}
