/*
 * Serves tick rows for option contracts and the index from a feed, one day at a time. For each day
 * it groups the requested ids into (root, expiry) families and fetches every family's greeks body
 * at once, limited to a strike band. ChainReader decodes the bodies, and the caller filters the
 * rows to its window. Each family's first quoted day is cached, so days before it skip the
 * request. If the index is wanted and no body priced it, the nearest chain is read instead.
 * Prefetch warms coming days in the background, limited by a semaphore and dropped once loading
 * reaches the day.
 */
using System.Runtime.CompilerServices;

using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Options;
using ElsaLor.Options.Volatility;


namespace ElsaLor.Data.ExtendedFeed;


public sealed partial class FeedTickSource(IFeedHttpClient client, SymbolCatalog catalog, OptionUnderlying underlying, IStrategyLogger? log = null) : ITickSource, ITickPrefetcher, ISeriesListing
{
    internal const int PrefetchDaysAhead = 3;
    private const int PrefetchInFlight = 3;

    private readonly IFeedHttpClient _client = client;
    private readonly SymbolCatalog _catalog = catalog;
    private readonly OptionUnderlying _underlying = underlying;
    private readonly IStrategyLogger _log = log ?? NullStrategyLogger.Instance;

    /// <summary>
    /// Highest DayNumber that LoadDayAsync has started. PrefetchOneAsync drops any warm-up for a
    /// day at or below it. Volatile is used because prefetches run on other threads.
    /// </summary>
    private int _dayReached;

    /// <summary>
    /// A null value is cached too, so a family the feed could not date is not asked again, and
    /// NotQuotedYet never treats it as unquoted.
    /// </summary>
    private readonly Dictionary<(Root, DateOnly), DateOnly?> _firstQuoted = [];
    private readonly SemaphoreSlim _prefetchGate = new(PrefetchInFlight, PrefetchInFlight);
    /// <summary>
    /// Keyed by wire symbol, so roots that share a wire symbol are warmed once for each expiry and
    /// day.
    /// </summary>
    private readonly HashSet<(string Wire, DateOnly Expiry, DateOnly Day)> _prefetched = [];


    //----- ITickSource -----


    public async IAsyncEnumerable<TickRow> StreamAsync(IReadOnlyCollection<int> symbolIds, DateTimeOffset fromExclusive, DateTimeOffset toInclusive, [EnumeratorCancellation] CancellationToken ct)
    {
        if (symbolIds.Count == 0)
            yield break;

        // ChainReader adds index rows even when the index id was not asked for, so the rows below
        // are filtered by this set as well as by the window.
        HashSet<int> wanted = [.. symbolIds];
        HashSet<(Root, DateOnly)> pairs = ExpiryPairsFor(symbolIds);
        bool needsIndex = wanted.Contains(FeedSymbolCatalogSource.IndexSymbolId);

        // Days follow the clock date of each bound, so the day of fromExclusive is loaded even
        // when only its later ticks fall in range.
        foreach (DateOnly day in DaysIn(fromExclusive, toInclusive))
        {
            IReadOnlyList<TickRow> rows = await LoadDayAsync(pairs, wanted, needsIndex, day, ct).ConfigureAwait(false);
            foreach (TickRow row in rows)
            {
                ct.ThrowIfCancellationRequested();
                if (row.Timestamp <= fromExclusive || row.Timestamp > toInclusive || !wanted.Contains(row.SymbolId))
                    continue;
                yield return row;
            }
        }
    }

    public async Task<TickRow?> FirstAtOrAfterAsync(int symbolId, DateTimeOffset atOrAfter, DateTimeOffset before, CancellationToken ct)
    {
        HashSet<int> wanted = [symbolId];
        HashSet<(Root, DateOnly)> pairs = ExpiryPairsFor(wanted);
        bool needsIndex = symbolId == FeedSymbolCatalogSource.IndexSymbolId;

        // Stepping back one tick turns the inclusive start into the exclusive bound DaysIn
        // expects. An atOrAfter exactly at midnight therefore also loads the day before, and that
        // day's rows fail the timestamp test.
        foreach (DateOnly day in DaysIn(atOrAfter.AddTicks(-1), before))
        {
            IReadOnlyList<TickRow> rows = await LoadDayAsync(pairs, wanted, needsIndex, day, ct).ConfigureAwait(false);
            // Rows come back sorted and days run forward, so the first match is the earliest in
            // range, and no later day is fetched once it is found.
            foreach (TickRow row in rows)
            {
                if (row.SymbolId == symbolId && row.Timestamp >= atOrAfter && row.Timestamp < before)
                    return row;
            }
        }

        return null;
    }

    public Task<TickRow?> LastBeforeAsync(int symbolId, DateTimeOffset before, CancellationToken ct)
    {
        // No backward lookup is made; after the cancellation check the result is always null.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<TickRow?>(null);
    }


    //----- Days -----


    private static IEnumerable<DateOnly> DaysIn(DateTimeOffset fromExclusive, DateTimeOffset toInclusive)
    {
        for (DateOnly d = DateOnly.FromDateTime(fromExclusive.DateTime); d <= DateOnly.FromDateTime(toInclusive.DateTime); d = d.AddDays(1))
            yield return d;
    }

    /// <summary>
    /// Ids with no contract in the catalog add no family, and repeated families collapse in the
    /// set.
    /// </summary>
    private HashSet<(Root, DateOnly)> ExpiryPairsFor(IEnumerable<int> symbolIds)
    {
        HashSet<(Root, DateOnly)> pairs = [];
        foreach (int id in symbolIds)
        {
            OptionContract? c = _catalog.IdToContractOrNull(id);
            if (c is not null)
                pairs.Add((c.Root, c.Expiry));
        }
        return pairs;
    }


    //----- Fetching a (root, expiry) for one day -----


    // Every family's request for one day goes out at once; families already expired or not quoted yet on the day are skipped.

    private async Task<IReadOnlyList<TickRow>> LoadDayAsync(IReadOnlyCollection<(Root Root, DateOnly Expiry)> pairs, HashSet<int> wanted, bool needsIndex, DateOnly day, CancellationToken ct)
    {
        // Recorded before any await, so queued prefetches for this day stop as soon as loading
        // starts.
        if (day.DayNumber > Volatile.Read(ref _dayReached))
            Volatile.Write(ref _dayReached, day.DayNumber);

        ChainReader reader = new(_catalog, wanted);
        // Expired families are dropped, and so are families whose known first quoted day is later.
        // Sorting by root and then expiry fixes the read order, which decides whose underlying
        // price becomes the index row at a shared timestamp.
        List<(Root Root, DateOnly Expiry)> live =
        [
            .. from p in pairs
               where p.Expiry >= day && !NotQuotedYet(p, day)
               orderby p.Root, p.Expiry
               select p
        ];
        // Task.WhenAll keeps results in input order, so bodies[i] belongs to live[i].
        // LearnFirstQuotedAsync and the read loop both rely on that pairing.
        byte[][] bodies = await Task.WhenAll(live.Select(p =>
        {
            (int strikeMin, int strikeMax, Right? right)? band = BandFor(p.Root, p.Expiry, wanted);
            // A null band sends no strike or right limits, so the whole chain is requested.
            return FetchAsync(p.Root, p.Expiry, day, band?.strikeMin, band?.strikeMax, band?.right, ct);
        })).ConfigureAwait(false);

        // Runs before reading, so empty bodies today can make later days skip their families.
        await LearnFirstQuotedAsync(live, bodies, ct).ConfigureAwait(false);

        for (int i = 0; i < live.Count; i++)
            reader.Read(live[i].Root, live[i].Expiry, bodies[i]);

        if (needsIndex && !reader.SawIndex)
            await FillIndexSpotAsync(reader, day, ct).ConfigureAwait(false);

        return reader.Sorted();
    }

    // When none of the day's bodies carried the index price, read it from each root's nearest chain, banded around its middle strikes,
    // until one of them yields it.
    private async Task FillIndexSpotAsync(ChainReader reader, DateOnly day, CancellationToken ct)
    {
        foreach (Root root in _underlying.Roots)
        {
            DateOnly? expiry = _catalog.NearestExpiryOnOrAfter(root, day);
            if (expiry is null)
                continue;

            (int strikeMin, int strikeMax)? band = FallbackBand(root, expiry.Value);
            if (band is null)
                continue;

            // Only strikes are limited here, not the right, so both sides of the middle strikes
            // come back.
            byte[] body = await FetchAsync(root, expiry.Value, day, band.Value.strikeMin, band.Value.strikeMax, null, ct).ConfigureAwait(false);
            reader.Read(root, expiry.Value, body);
            if (reader.SawIndex)
                break;

            //  A band that returned data but no usable bar is asked again for the whole chain.
            if (body.Length > 0)
            {
                _log.Warn($"Index-spot fallback band for {root} {expiry.Value:yyyy-MM-dd} on {day:yyyy-MM-dd} returned data but no usable bar; retrying with the whole chain.");
                reader.Read(root, expiry.Value, await FetchAsync(root, expiry.Value, day, null, null, null, ct).ConfigureAwait(false));
                if (reader.SawIndex)
                    break;
            }
        }
    }


    //----- Prefetch -----


    // Warmed only where the client promotes warming. The nearest chain of the first root that has one goes first, since every day's
    // index fallback reads it. At most PrefetchInFlight requests run at a time, and a day already reached is no longer prefetched.

    public int DaysAhead => _client.PromotesWarming ? PrefetchDaysAhead : 0;

    /// <summary>
    /// Returns at once. Each warm-up is started without being awaited and is throttled inside
    /// PrefetchOneAsync.
    /// </summary>
    public void Prefetch(DateOnly day, IReadOnlyCollection<(Root Root, DateOnly Expiry)> series)
    {
        if (!_client.PromotesWarming)
            return;

        foreach ((Root root, DateOnly expiry) in SpotChainFirst(day, series))
        {
            if (expiry < day || NotQuotedYet((root, expiry), day))
                continue;

            string wire = FeedRootMap.WireSymbol(root);
            // The family is marked before the contract check, so one with no listed contracts is
            // not looked up again for the same day.
            if (!_prefetched.Add((wire, expiry, day)))
                continue;

            IReadOnlyList<OptionContract> contracts = _catalog.ContractsOf(root, expiry);
            if (contracts.Count == 0)
                continue;

            //  The middle contract of the listing gives the strike the request is anchored on.
            int strikeMilli = HistoryStrike.ToMilli(contracts[contracts.Count / 2].Strike);
            _ = PrefetchOneAsync(wire, expiry, day, strikeMilli);
        }
    }

    private IEnumerable<(Root Root, DateOnly Expiry)> SpotChainFirst(DateOnly day, IReadOnlyCollection<(Root Root, DateOnly Expiry)> series)
    {
        foreach (Root root in _underlying.Roots)
        {
            if (_catalog.NearestExpiryOnOrAfter(root, day) is DateOnly nearest)
            {
                yield return (root, nearest);
                // Only the first root that has a nearest expiry is yielded. If series repeats that
                // family, the _prefetched check drops the repeat.
                break;
            }
        }
        foreach ((Root root, DateOnly expiry) in series)
            yield return (root, expiry);
    }

    private async Task PrefetchOneAsync(string wire, DateOnly expiry, DateOnly day, int strikeMilli)
    {
        // Prefetch discards this task, so every exception, including one from the wait, is
        // absorbed here and a failed warm-up leaves loading untouched.
        try
        {
            await _prefetchGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked after the wait, so a warm-up that stayed queued until loading reached
                // its day is dropped.
                if (Volatile.Read(ref _dayReached) >= day.DayNumber)
                    return;
                // The caller has no token to pass, so nothing cancels a warm-up once it starts.
                await _client.PrefetchGreeksAsync(wire, expiry, day, strikeMilli, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _prefetchGate.Release();
            }
        }
        catch (Exception)
        {
        }
    }


    //----- Listing, and the two questions only it can answer -----


    private bool NotQuotedYet((Root Root, DateOnly Expiry) pair, DateOnly day)
    {
        // An unknown or null first day counts as quoted, so the fetch still goes out. With first
        // quoted day D, every day before D is skipped and D itself is fetched.
        return _firstQuoted.TryGetValue(pair, out DateOnly? first) && first is { } f && day < f;
    }

    //  Every family that came back empty and whose first quoted day is not known yet asks the wire for that day once; later days
    //  before it are then skipped.
    private async Task LearnFirstQuotedAsync(IReadOnlyList<(Root Root, DateOnly Expiry)> live, byte[][] bodies, CancellationToken ct)
    {
        // Index i pairs live[i] with bodies[i]. Families already in the cache stay as they are,
        // even when their cached value is null.
        List<(Root Root, DateOnly Expiry)> unknown = [.. live.Where((p, i) => bodies[i].Length == 0 && !_firstQuoted.ContainsKey(p))];
        if (unknown.Count == 0)
            return;

        DateOnly?[] firsts = await Task.WhenAll(unknown.Select(p => FirstQuotedOrNullAsync(p.Root, p.Expiry, ct))).ConfigureAwait(false);
        for (int i = 0; i < unknown.Count; i++)
            _firstQuoted[unknown[i]] = firsts[i];
    }

    public async Task<DateOnly?> FirstQuotedAsync(Root root, DateOnly expiry, CancellationToken ct)
    {
        // A cached null is returned as well, so a failed lookup is not repeated.
        if (_firstQuoted.TryGetValue((root, expiry), out DateOnly? known))
            return known;

        DateOnly? first = await FirstQuotedOrNullAsync(root, expiry, ct).ConfigureAwait(false);
        _firstQuoted[(root, expiry)] = first;
        return first;
    }

    //  Any feed error reads as no known first quoted day.

    private async Task<DateOnly?> FirstQuotedOrNullAsync(Root root, DateOnly expiry, CancellationToken ct)
    {
        try
        {
            // Only FeedException is absorbed; cancellation and any other exception propagate.
            return await _client.GetFirstQuoteDateAsync(FeedRootMap.WireSymbol(root), expiry, ct).ConfigureAwait(false);
        }
        catch (FeedException)
        {
            return null;
        }
    }


    //----- Bands and the nearest-expiry fallback -----


    private (int strikeMin, int strikeMax, Right? right)? BandFor(Root root, DateOnly expiry, HashSet<int> wanted)
    {
        // If no wanted contract matches, min stays above max, and the null result means an
        // unbanded request.
        int min = int.MaxValue, max = int.MinValue;
        Right? right = null;
        bool mixed = false;
        foreach (OptionContract c in WantedContractsOf(root, expiry, wanted))
        {
            int s = HistoryStrike.ToMilli(c.Strike);
            if (s < min)
                min = s;
            if (s > max)
                max = s;

            if (right is null)
                right = c.Right;
            else if (right != c.Right)
                mixed = true;
        }

        //  The band is the wanted set's own extremes for this family; a family wanted in both rights asks for both.
        if (min > max)
            return null;

        // For wanted calls at two strikes, the band spans those two strikes and the right is sent.
        // For a call at one strike and a put at another, the band spans both and the right is
        // null.
        return (min, max, mixed ? null : right);
    }

    private IEnumerable<OptionContract> WantedContractsOf(Root root, DateOnly expiry, HashSet<int> wanted)
    {
        foreach (int id in wanted)
        {
            OptionContract? c = _catalog.IdToContractOrNull(id);
            if (c is not null && c.Root == root && c.Expiry == expiry)
                yield return c;
        }
    }


    private (int strikeMin, int strikeMax)? FallbackBand(Root root, DateOnly expiry)
    {
        // Strikes are made distinct, so a call and a put at the same strike count once.
        List<decimal> strikes = [.. _catalog.ContractsOf(root, expiry).Select(c => c.Strike).Distinct().OrderBy(s => s)];
        if (strikes.Count == 0)
            return null;

        //  The middle strike of the chain and its neighbour on each side.
        int mid = strikes.Count / 2;
        // With 5 strikes, mid is 2 and the band runs from strikes[1] to strikes[3]. With 1 strike,
        // both ends are strikes[0]. With 2 strikes, it runs from strikes[0] to strikes[1].
        int i = Math.Max(0, mid - 1), j = Math.Min(strikes.Count - 1, mid + 1);
        return (HistoryStrike.ToMilli(strikes[i]), HistoryStrike.ToMilli(strikes[j]));
    }


    //----- I/O -----


    private async Task<byte[]> FetchAsync(Root root, DateOnly expiry, DateOnly day, int? strikeMin, int? strikeMax, Right? right, CancellationToken ct)
    {
        string wire = FeedRootMap.WireSymbol(root);

        // A no-data error becomes an empty body. ChainReader skips it, and LearnFirstQuotedAsync
        // takes it as a cue to look up the first quoted day. Any other feed error propagates.
        try
        {
            return await _client.GetGreeksAsync(wire, expiry, day, strikeMin, strikeMax, right, ct).ConfigureAwait(false);
        }
        catch (FeedException ex) when (ex.IsNoData)
        {
            return [];
        }
    }

}
