using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>
/// Wraps the streaming subscription table (per-contract quote + greeks) and a
/// live underlying price/day into an immutable <see cref="OptionMarket"/>
/// snapshot.
/// </summary>
public static class OptionMarketSnapshotBuilder
{
    /// <summary>
    /// Build the snapshot from the underlying instrument identity and the
    /// streaming per-contract quote/greeks table used as the option chain's
    /// source of truth.
    /// </summary>
    /// <param name="table">Per-contract quote+greeks accumulator source.</param>
    /// <param name="openInterestDeclared">
    /// <see langword="true"/> when open interest was requested for
    /// <paramref name="table"/>'s contracts, so every per-quote open-interest
    /// value is taken from the stream; <see langword="false"/> declares open
    /// interest unavailable for the whole built market.
    /// </param>
    public static OptionMarket Build(
        decimal underlying,
        IInstrument underlyingInstrument,
        IEnumerable<KeyValuePair<OptionContract, LiveQuote>> table,
        DaySession day,
        DeltaBandAudit? deltaAudit = null,
        TrimmedBandAudit? trimAudit = null,
        bool openInterestDeclared = false)
    {
        // The list is filled in enumeration order of the table; an empty table still produces a
        // chain with no quotes rather than failing.
        var quotes = new List<OptionQuote>();
        foreach (var (contract, live) in table)
        {
            // Open interest is read per contract right only when declared, so an undeclared market
            // carries null everywhere instead of stale or zero values.
            var optionQuote = new OptionQuote(contract, live.ToQuote(), live.ToGreeks())
            {
                OpenInterest = openInterestDeclared ? live.OpenInterestFor(contract.Right) : null,
                OpenInterestDeclared = openInterestDeclared,
            };
            quotes.Add(optionQuote);
        }

        // Both audits are passed through unchanged; either may be null when no band auditing was
        // requested.
        var chain = new OptionChain(underlying, quotes, audit: deltaAudit, trimAudit: trimAudit);
        // The trading day travels with the chain so the snapshot stays consistent with the session
        // it was built in.
        return new OptionMarket(chain, underlyingInstrument, day);
    }
}
