using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>Builds one minute's market slice from its tick rows, joining the open interest onto each quote.</summary>
public sealed class SliceAssembler
{
    private readonly SymbolCatalog _catalog;
    private readonly IStrategyLogger _log;
    private readonly IInstrument _underlyingInstrument;
    private readonly DeltaBandAudit? _deltaAudit;
    private readonly HeldExpiryAudit? _heldAudit;
    private readonly QuoteCleaning _cleaning;
    private readonly Dictionary<int, bool> _bidBefore = new(); // per contract: did its last reported bid print above zero
    private readonly HashSet<(Root Root, DateOnly Expiry)> _warnedExpiries = new(); // one missing-expiry warning per root and expiry
    private IReadOnlyCollection<OpenInterestDay>? _openInterest;

    public SliceAssembler(SymbolCatalog catalog, IStrategyLogger log, IInstrument underlyingInstrument,
        DeltaBandAudit? deltaAudit = null, HeldExpiryAudit? heldAudit = null,
        QuoteCleaning? cleaning = null)
    {
        _catalog = catalog;
        _log = log;
        _underlyingInstrument = underlyingInstrument;
        _deltaAudit = deltaAudit;
        _heldAudit = heldAudit;
        _cleaning = cleaning ?? QuoteCleaning.AllOn;
    }

    /// <summary>The open interest to join onto each minute's quotes, one day per underlying root.</summary>
    public void UseOpenInterest(IReadOnlyCollection<OpenInterestDay> days)
    {
        _openInterest = days;
        _warnedExpiries.Clear(); // a fresh load is a fresh pass
    }

    /// <summary>
    /// Joins a minute's own rows into one consistent slice. The caller must present exactly one minute.
    /// The underlying carries over from <paramref name="carryUnderlying"/> when the index prints no last price.
    /// </summary>
    public MarketSlice<OptionMarket> BuildSlice(DateTimeOffset timestamp, IReadOnlyList<TickRow> rows,
        decimal carryUnderlying, out decimal newUnderlying, IReadOnlySet<int>? pulled = null)
    {
        // Only the last row per symbol survives, so a symbol repeated within one minute never
        // yields two quotes.
        var latest = new Dictionary<int, TickRow>();
        foreach (var row in rows)
        {
            if (latest.ContainsKey(row.SymbolId))
                _log.Warn($"Duplicate tick for symbol_id {row.SymbolId} at {timestamp:O}; last-write-wins.");
            latest[row.SymbolId] = row; // last-write-wins
        }

        // The carried price stands when the index has no row this minute or its last price
        // converts to none.
        var underlying = carryUnderlying;
        if (latest.TryGetValue(_catalog.IndexSymbolId, out var idx) && PriceConversion.ToPrice(idx.LastPrice) is { } last)
            underlying = last;

        var quotes = new List<OptionQuote>();
        foreach (var (symbolId, row) in latest)
        {
            // The index row only sets the underlying; it never becomes a quote.
            if (symbolId == _catalog.IndexSymbolId) continue;
            var contract = _catalog.IdToContractOrNull(symbolId);
            if (contract is null) { _log.Warn($"Tick for unknown option symbol_id {symbolId} ignored."); continue; }
            var interest = JoinOpenInterest(contract);

            // A pulled contract is mapped as if it printed nothing: no bid, no ask, no last, no lost quote.
            if (pulled is not null && pulled.Contains(symbolId))
            {
                // A pulled contract leaves its bid memory untouched, so its next real print is
                // compared with the bid from before the pull.
                quotes.Add(MapQuote(contract, row, underlying, false,
                    interest.OpenInterest, interest.Declared, pulledQuote: true, _cleaning));
                continue;
            }

            var bid = PriceConversion.ToPrice(row.BidPrice);
            var ask = PriceConversion.ToAskPrice(row.AskPrice);
            var orphan = ask is null; // a bid the provider says has no ask opposite it
            // A zero bid with no ask counts as lost only after a bid above zero. A contract seen
            // for the first time, or one whose last bid was zero, is taken at its word.
            var lostQuote = _cleaning.IsOn(QuoteRule.LostQuote)
                            && bid == decimal.Zero && orphan
                            && _bidBefore.GetValueOrDefault(symbolId);
            // A lost quote leaves the memory as it was, so a run of them stays lost. For example,
            // a bid of 1.20 followed by two zero bids with no ask marks both zeros lost.
            if (!lostQuote) _bidBefore[symbolId] = bid > decimal.Zero;
            quotes.Add(MapQuote(contract, row, underlying, lostQuote, interest.OpenInterest,
                interest.Declared, cleaning: _cleaning));
        }

        // The caller passes this back as carryUnderlying for the next minute.
        newUnderlying = underlying;
        var market = new OptionMarket(new OptionChain(underlying, quotes, _deltaAudit, _heldAudit), _underlyingInstrument);
        return new MarketSlice<OptionMarket>(timestamp, market);
    }

    private (long? OpenInterest, bool Declared) JoinOpenInterest(OptionContract contract)
    {
        // Null means UseOpenInterest was never called, so no quote claims declared open interest.
        if (_openInterest is null) return (null, false); // not declared
        OpenInterestDay? day = null;
        // The first day whose root matches wins, and later days for the same root are never read.
        foreach (var candidate in _openInterest)
            if (candidate.Root == contract.Root) { day = candidate; break; }
        if (day is null) return (null, true); // declared, but no day reports this underlying root
        // Warns only for a loaded day. The set limits this to one warning per root and expiry
        // until the next UseOpenInterest.
        if (day.Loaded && !day.HasExpiry(contract.Expiry)
            && _warnedExpiries.Add((contract.Root, contract.Expiry)))
            _log.Warn($"No open interest was reported for {contract.Root} options expiring " +
                      $"{contract.Expiry:yyyy-MM-dd} on {day.Date:yyyy-MM-dd}. OpenInterest reads null " +
                      "for that expiry today, and GammaExposure skips it.");
        return (day.For(contract.Expiry, contract.Strike, contract.Right), true);
    }

    /// <summary>One stored row as the quote the strategies see; sizes count contracts, not round lots.</summary>
    public static OptionQuote MapQuote(OptionContract contract, TickRow row, decimal underlying,
        bool lostQuote = false, long? openInterest = null, bool openInterestDeclared = false,
        bool pulledQuote = false, QuoteCleaning? cleaning = null)
    {
        cleaning ??= QuoteCleaning.AllOn; // a bare call keeps every tidy; the generator passes what was chosen
        var ask = pulledQuote ? null : PriceConversion.ToAskPrice(row.AskPrice); // no offer: Ask reads none
        var bid = pulledQuote ? null : PriceConversion.ToPrice(row.BidPrice);
        // Only an exact zero is cleared; a missing bid stays missing and a positive bid is kept.
        if (bid is 0m && (lostQuote
                          || cleaning.IsOn(QuoteRule.ItmZeroBid) && InTheMoney(contract, underlying)))
            bid = null; // a zero bid on a lost quote, or in the money, is no price: it becomes none
        // A side with no price reports size zero, so a cleared bid drops its size as well.
        return new OptionQuote(contract,
            new Quote(bid,
                      ask,
                      bid is null ? 0 : row.BidSize ?? 0,
                      ask is null ? 0 : row.AskSize ?? 0,
                      pulledQuote ? null : PriceConversion.ToPrice(row.LastPrice)),
            new Greeks(row.Delta ?? 0d, row.Gamma, row.Theta ?? 0d, row.Vega ?? 0d, row.Rho ?? 0d, row.Iv ?? 0d))
        {
            OpenInterest = openInterest,
            OpenInterestDeclared = openInterestDeclared,
            BlownOutCheckOff = !cleaning.IsOn(QuoteRule.BlownOutQuote)
        };
    }

    /// <summary>In the money by the contract's own right: a call struck below the underlying, a put above it.</summary>
    private static bool InTheMoney(OptionContract contract, decimal underlying) =>
        underlying > decimal.Zero && (contract.Right != Right.Put ? contract.Strike < underlying : contract.Strike > underlying);
}
