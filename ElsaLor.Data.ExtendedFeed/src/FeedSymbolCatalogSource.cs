using ElsaLor.Contracts;
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// <see cref="ISymbolCatalogSource"/> backed by the Extended-Options feed. Row
/// ids are assigned here, in one pass, starting with the underlying's own row
/// at id 0 and numbering the contract rows contiguously from 1.
/// </summary>
public sealed class FeedSymbolCatalogSource : ISymbolCatalogSource
{
    /// <summary>The id of the single <c>index</c> row the catalog reserves.</summary>
    public const int IndexSymbolId = 0;

    private readonly IFeedHttpClient _client;
    private readonly OptionUnderlying _underlying;
    private readonly DateOnly _rangeStart;
    private readonly DateOnly _rangeEnd;
    private readonly IStrategyLogger _log;

    public FeedSymbolCatalogSource(
        IFeedHttpClient client, OptionUnderlying underlying,
        DateOnly expiryRangeStart, DateOnly expiryRangeEnd, IStrategyLogger? log = null)
    {
        _client = client;
        _underlying = underlying;
        _rangeStart = expiryRangeStart;
        _rangeEnd = expiryRangeEnd;
        // A missing logger is replaced by the no-op logger, so the warning path never needs a null
        // check.
        _log = log ?? NullStrategyLogger.Instance;
    }

    /// <summary>
    /// Refuses a universe that declares an AM-settled root: such a root settles
    /// against an opening quotation that no market-data source here carries.
    /// </summary>
    private void RefuseAmSettledRoots()
    {
        // Ordinal ordering after Distinct keeps the listed roots in the same order from one run to
        // the next.
        var declared = _underlying.Roots.Where(FeedRootMap.WireRootIsAmSettled).Select(r => r.Symbol)
            .Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();
        if (declared.Length == 0) return;

        // Name the PM counterpart the operator could declare instead, from the
        // reference universe rather than a hand-kept list. Empty when the
        // underlying declares no PM-settled root at all, in which case the
        // instruction would be false.
        var pmSettled = (OptionUnderlying.Known.FirstOrDefault(u => u.Symbol == _underlying.Symbol)?.Roots
                ?? Array.Empty<Root>())
            .Where(r => !FeedRootMap.WireRootIsAmSettled(r)).Select(r => r.Symbol).ToArray();
        var instruction = pmSettled.Length == 0
            ? "No PM-settled root is listed for this underlying, so it cannot be backtested."
            : $"Declare [{string.Join(", ", pmSettled)}] instead: PM-settled, with a daily " +
              "expiry calendar, and settling at the close, which is what the engine models.";

        throw new RunRefusedException(
            "UniverseDeclaresAmSettledRoot",
            $"Universe root(s) [{string.Join(", ", declared)}] are AM-settled: they stop " +
            "trading the day before expiry and settle against the expiry morning's " +
            "opening SOQ, which no market-data source here carries. A backtest would " +
            "settle them against the expiry day's close instead and report a profit the " +
            $"position did not make, so the run is refused. {instruction}",
            "roots");
    }

    public async Task<SymbolCatalog> LoadAsync(CancellationToken ct)
    {
        var rows = new List<SymbolRow>
        { new(IndexSymbolId, _underlying.Symbol, SymbolType.Underlying) };
        // Contract ids start right after the reserved underlying row, so the catalog holds no gaps
        // from 0 upward.
        var nextId = IndexSymbolId + 1;

        var dropped = new List<decimal>();
        var listed = 0;
        // Runs before any feed request, so a refused universe costs no network calls and leaves no
        // partial catalog.
        RefuseAmSettledRoots();

        // Dedup by wire root: a settlement-collapsed duplicate is the same OCC
        // contract, and fetching it twice would ingest the same symbols again.
        var roots = _underlying.Roots.OrderBy(r => r).DistinctBy(FeedRootMap.WireRoot).ToArray();

        // One pass per root: a root's expiry list is requested once and the
        // strike ladders of its in-range expiries in parallel. Rows are added in
        // (root, expiration) order, so ids stay contiguous from 1.
        foreach (var root in roots)
        {
            var symbol = FeedRootMap.WireSymbol(root);
            var all = await _client.GetExpirationsAsync(symbol, ct);
            // An expiry outside the declared range is never fetched.
            var inRange = all.Where(e => e >= _rangeStart && e <= _rangeEnd).OrderBy(e => e).ToArray();
            // Task.WhenAll returns results in the order of inRange, so strikeLists[i] always
            // belongs to inRange[i] even though the fetches finish in any order.
            var strikeLists = await Task.WhenAll(inRange.Select(exp => StrikesOrNullAsync(symbol, exp, ct)));

            for (var i = 0; i < inRange.Length; i++)
            {
                var strikes = strikeLists[i];
                if (strikes is null) continue;    // expiration posted with no strike listing

                // Ids are handed out here, after the parallel fetches, so numbering depends only
                // on (root, expiration) order and never on which request finished first. Each kept
                // strike takes two ids: 10 kept strikes starting at id 5 use ids 5 to 24.
                var expirationRows = ExpirationRows(root, inRange[i], strikes, nextId);
                rows.AddRange(expirationRows.rows);
                nextId += expirationRows.rows.Count;
                dropped.AddRange(expirationRows.dropped);
                // Counts every listed strike, kept or dropped, so the majority test compares
                // dropped against the whole ladder. An expiration with no listing adds nothing.
                listed += strikes.Count;
            }
        }

        ReportDroppedStrikes(dropped, listed);
        return new SymbolCatalog(rows, _underlying);
    }

    /// <summary>
    /// An expiration's contract rows: one call and one put per strike that lands
    /// on the strike tick, the strikes that do not being returned so the caller
    /// can count them. Written to no shared state, so the per-expiry calls can
    /// run in parallel.
    /// </summary>
    private (IReadOnlyList<SymbolRow> rows, IReadOnlyList<decimal> dropped) ExpirationRows(
        Root root, DateOnly exp, IReadOnlyList<decimal> strikes, int firstId)
    {
        var rows = new List<SymbolRow>(strikes.Count * 2);
        var dropped = new List<decimal>();
        var id = firstId;
        foreach (var s in strikes)
        {
            // The decimal strike is converted to double for the tick test, while the exact decimal
            // is the value kept for the contract and for the adjustment lookup.
            var onTick = PriceConversion.IsOnStrikeTick((double)s, _underlying.StrikeTick);
            // Not tick-aligned: keep an adjusted series the known adjustment table
            // names, sieve the rest.
            var adjusted = !onTick
                && OccStrikeAdjustments.Known.IsAdjustedStrike(root, exp, s, _underlying.StrikeTick);

            if (!onTick && !adjusted) { dropped.Add(s); continue; }

            // Call precedes put, so for a strike with first id n the call has n and the put has n
            // + 1.
            foreach (var right in (Right[])[Right.Call, Right.Put])
            {
                var contract = new OptionContract(root, exp, s, right, _underlying.OptionMultiplier);
                rows.Add(new SymbolRow(id++, OccSymbol.Compact(contract), SymbolType.Option,
                    exp, right, (double)s));
            }
        }

        return (rows, dropped);
    }

    /// <summary>
    /// Off-tick strikes that no known adjustment explains were left out of the
    /// catalog. If they are the majority the product cannot be reconstructed and
    /// the load fails outright; a minority is logged and omitted.
    /// </summary>
    private void ReportDroppedStrikes(List<decimal> dropped, int listed)
    {
        if (dropped.Count == 0) return;
        // The five lowest dropped strikes, in ascending order, keep the message short on a large
        // ladder.
        var sample = string.Join(", ", dropped.Order().Take(5));
        // Strictly more than half: 5 dropped of 10 listed only warns, 6 of 10 throws. When listed
        // is 0, nothing can be dropped, so the return above has already been taken.
        if (dropped.Count * 2 > listed)
            throw new InvalidOperationException(
                $"The feed listed {dropped.Count} of {listed} {_underlying.Symbol} " +
                $"strikes off the {_underlying.StrikeTick} strike tick (e.g. {sample}). " +
                $"A majority off-tick is too many to be adjusted series. Check whether " +
                $"{_underlying.Symbol}'s configured strike tick is coarser than the ladder " +
                "the feed actually quotes.");
        _log.Warn(
            $"Skipped {dropped.Count} of {listed} {_underlying.Symbol} strikes that do not " +
            $"land on the {_underlying.StrikeTick} strike tick (e.g. {sample}). These are " +
            "OCC-adjusted series that no adjustment known here explains, so what they " +
            "deliver is unknown; they are not tradeable in a backtest.");
    }

    /// <summary>
    /// Fetches one expiration's strikes, or null when the expiration is posted
    /// with no strike listing. Any other feed failure propagates.
    /// </summary>
    private async Task<IReadOnlyList<decimal>?> StrikesOrNullAsync(
        string symbol, DateOnly expiration, CancellationToken ct)
    {
        try { return await _client.GetStrikesAsync(symbol, expiration, ct); }
        catch (FeedException e) when (e.IsNoData) { return null; }
    }
}
