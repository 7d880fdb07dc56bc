using System.Runtime.CompilerServices;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>Replays stored index and option quotes day by day, one market slice per timestamp.</summary>
public sealed class GridOptionDataSource : IMarketDataSource<OptionMarket>
{
    private readonly ISymbolCatalogSource _catalogSource;
    private readonly ITickSource _tickSource;
    private readonly IExchangeCalendar _calendar;
    private readonly QuoteCleaning _cleaning;

    /// <summary>The widest selection a strategy may ask for: every spec passed to <see cref="Subscribe(UniverseSpec)"/>
    /// is validated against it.</summary>
    private readonly OptionSelector? _envelope;

    /// <summary>The standing selector, resolved at each day's open into the contracts that stream.
    /// <see langword="null"/>: only the underlying streams.</summary>
    private readonly OptionSelector? _band;

    private readonly DateOnly _runStart;
    private readonly DateOnly _runEnd;
    private readonly OptionUnderlying _underlying;
    private readonly IStrategyLogger _log;

    /// <summary>Read in <see cref="StreamAsync"/> to find the last day whose session has completed.</summary>
    private readonly TimeProvider _clock;

    /// <summary>The open interest read, where one is wired. May be null: then no open interest is loaded.</summary>
    private readonly IOpenInterestSource? _openInterest;

    /// <summary>Every root the catalog holds, computed once: the catalog does not change across the replay.</summary>
    private Root[]? _openInterestRoots;

    /// <summary>Consecutive trading days with a failed open interest read after which the run is refused.</summary>
    internal const int MaxFailedOpenInterestDays = 5;

    private int _failedOpenInterestDays;

    /// <summary>Shown verbatim by the guards that need the loaded catalog.</summary>
    private const string CatalogNotLoaded = "Catalog not loaded.";

    private SymbolCatalog? _catalog;

    /// <summary>A strategy's on-demand subscriptions: <see cref="Subscribe(IEnumerable{IInstrument})"/> adds instruments,
    /// <see cref="Unsubscribe"/> removes them. Cleared at the start of each streamed day.</summary>
    private readonly HashSet<IInstrument> _adHoc = [];

    /// <summary>Instruments whose snapshot streams every minute, the index included.</summary>
    private readonly HashSet<int> _activeIds = [];

    /// <summary>The active set differs from what the current fetch streams; the day's stream reopens after the current slice.</summary>
    private bool _dirty;

    /// <summary>Most recent index spot seen while streaming, for <see cref="Subscribe(UniverseSpec)"/>.</summary>
    private decimal? _currentSpot;

    /// <summary>The day being streamed.</summary>
    private DateOnly _currentDay;

    /// <summary>The first day each series (root, expiry) was quoted, as learned for the standing selector.</summary>
    private readonly Dictionary<(Root, DateOnly), DateOnly?> _firstQuoted = [];

    /// <summary>The same table, learned for the days ahead that are prefetched.</summary>
    private readonly Dictionary<(Root, DateOnly), DateOnly?> _forecastFirstQuoted = [];

    /// <summary>Every streamed series of the day, as (expiry, right) pairs. Cleared at each rebuild.</summary>
    private readonly HashSet<(DateOnly Expiry, Right Right)> _streamedSeries = [];

    /// <summary>Every series the backtest still holds. Cleared at each rebuild.</summary>
    private readonly HashSet<(DateOnly Expiry, Right Right)> _pinnedSeries = [];

    /// <summary>The pulled-quote trigger: how many times its neighbours' width a quote must be.</summary>
    internal const double PulledWidthRatio = 3;

    /// <summary>The narrowest width a quote can have and still count as pulled.</summary>
    internal const double PulledWidthFloor = 1;

    public GridOptionDataSource(ISymbolCatalogSource catalogSource, ITickSource tickSource, IExchangeCalendar calendar,
        OptionStreamScope scope, IStrategyLogger? log = null, IOpenInterestSource? openInterestSource = null)
    {
        _catalogSource = catalogSource;
        _tickSource = tickSource;
        _calendar = calendar;
        _envelope = scope.Envelope;
        _band = scope.Band;
        _runStart = scope.RunStart;
        _runEnd = scope.RunEnd;
        _underlying = scope.Underlying;
        _cleaning = scope.Cleaning;
        _log = log ?? NullStrategyLogger.Instance;
        _clock = TimeProvider.System;
        _openInterest = openInterestSource;
        DeltaBandAudit = new DeltaBandAudit(_log.Warn);
        HeldExpiryAudit = new HeldExpiryAudit(_log.Warn);
    }

    public DeltaBandAudit DeltaBandAudit { get; }

    public HeldExpiryAudit HeldExpiryAudit { get; }

    /// <summary>Instruments that stream whatever the selector picks, such as held positions.</summary>
    public Func<IReadOnlyCollection<IInstrument>> AlwaysStreamed { get; set; } = () => Array.Empty<IInstrument>();

    public void Subscribe(IEnumerable<IInstrument> instruments)
    {
        foreach (var inst in instruments)
        {
            _adHoc.Add(inst);
            if (inst is OptionContract c)
            {
                _streamedSeries.Add((c.Expiry, c.Right));
            }
            // Before the catalog is loaded, only the ad-hoc set records the instrument. It joins
            // the active ids at the next rebuild.
            if (_catalog is { } catalog && AddInstrumentId(catalog, inst))
            {
                _dirty = true;
            }
        }
        PublishHeldOnly();
    }

    public void Subscribe(UniverseSpec spec)
    {
        if (spec is not OptionSelector selector)
        {
            throw new ArgumentException($"Expected an {nameof(OptionSelector)}, got {spec.GetType().Name}.", nameof(spec));
        }
        // This is validated before the snapshot check, so an out-of-envelope spec fails even when
        // no spot is known yet.
        selector.ValidateUnder(_envelope, nameof(spec));
        var catalog = _catalog;
        var spot = _currentSpot;
        // The spot and catalog are copied into locals first, so the check and the resolution see
        // the same values.
        if (catalog is null || spot is null)
        {
            throw new InvalidOperationException("Subscribe(spec) needs a market snapshot; call it from OnData or a scheduled handler, not OnStart.");
        }
        foreach (var contract in ResolveAgainst(catalog, selector, spot.Value, _currentDay))
        {
            _adHoc.Add(contract);
            _streamedSeries.Add((contract.Expiry, contract.Right));
            if (AddInstrumentId(catalog, contract))
            {
                _dirty = true;
            }
        }
        PublishHeldOnly();
    }

    public void Unsubscribe(IEnumerable<IInstrument> instruments)
    {
        foreach (var inst in instruments)
        {
            _adHoc.Remove(inst);
            // Removing the id here also stops streaming an id that the standing selector or a held
            // instrument contributed, until the next rebuild restores it.
            if (_catalog is { } catalog
                && inst is OptionContract c
                && catalog.ContractToId.TryGetValue(c, out var id)
                && _activeIds.Remove(id))
            {
                _dirty = true;
            }
        }
    }

    public async IAsyncEnumerable<MarketSlice<OptionMarket>> StreamAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await EnsureCatalogLoadedAsync(cancellationToken);
        var assembler = new SliceAssembler(_catalog!, _log, _underlying.Instrument, DeltaBandAudit, HeldExpiryAudit, _cleaning);
        var replayableThrough = ReplayWindow.LastReplayableDay(_calendar, _clock);
        for (var day = _runStart; day <= _runEnd; day = day.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_calendar.IsTradingDay(day))
            {
                continue;
            }
            // Trading days past the last completed session end the run rather than being skipped,
            // since every later day is later still.
            if (day > replayableThrough)
            {
                _log.Warn($"Ending the replay before {day:yyyy-MM-dd}: its session has not completed.");
                yield break;
            }

            var open = _calendar.SessionOpen(day);
            var close = _calendar.SessionClose(day);
            var spot = await ResolveDaySpotAsync(day, open, close, cancellationToken);
            // A day with no spot from the open or the prior close is skipped entirely: no rebuild,
            // no open interest, and no change to the failed-day count.
            if (spot is null)
            {
                _log.Warn($"No index spot for {day:yyyy-MM-dd}; skipping day.");
                continue;
            }

            // Ad-hoc subscriptions last one day only. They are dropped before the rebuild so
            // yesterday's requests do not stream today.
            _adHoc.Clear();
            _currentDay = day;
            _currentSpot = spot.Value;
            // First-quoted days must be learned before the rebuild, because the standing
            // selector's resolution filters on this table.
            await LearnNearestPicksAsync(spot.Value, day, _firstQuoted, cancellationToken);
            RebuildActiveSet(spot.Value, day);
            // This runs after the rebuild and may throw RunRefusedException, which ends the whole
            // stream before the day yields any slice.
            await LoadOpenInterestAsync(assembler, day, cancellationToken);
            await PrefetchAheadAsync(day, spot.Value, replayableThrough, cancellationToken);

            await foreach (var slice in StreamDayAsync(assembler, open, close, spot.Value, cancellationToken))
            {
                yield return slice;
            }
        }
    }

    /// <summary>Loads the day's open interest for every catalog root. A root whose read fails reads null for the day;
    /// too many failing days in a row refuse the run.</summary>
    private async Task LoadOpenInterestAsync(SliceAssembler assembler, DateOnly day, CancellationToken ct)
    {
        if (_openInterest is null)
        {
            return;
        }

        // The roots are computed on first use only, since the catalog is loaded once and not
        // reloaded during the replay.
        _openInterestRoots ??= _catalog!.ContractToId.Keys.Select(c => c.Root).Distinct().ToArray();
        var days = new List<OpenInterestDay>(_openInterestRoots.Length);
        var failed = false;
        foreach (var root in _openInterestRoots)
        {
            try
            {
                days.Add(await _openInterest.LoadAsync(root, day, ct));
            }
            catch (Exception ex) when (ex is not RunRefusedException && !ct.IsCancellationRequested)
            {
                _log.Warn($"Open interest for {root} on {day:yyyy-MM-dd} could not be fetched. {Reason(ex)} "
                    + $"OpenInterest reads null for every {root} contract today.");
                days.Add(OpenInterestDay.Failed(root, day));
                failed = true;
            }
        }

        // Only consecutive failing days count: a day on which every root loads resets the count to
        // zero. One failed root is enough to count the whole day.
        _failedOpenInterestDays = failed ? _failedOpenInterestDays + 1 : 0;
        // At the fifth failing day in a row the run stops, before the assembler receives that
        // day's data.
        if (_failedOpenInterestDays >= MaxFailedOpenInterestDays)
        {
            throw new RunRefusedException(
                "OpenInterestFetchFailing",
                $"Open interest could not be fetched on {MaxFailedOpenInterestDays} trading days in a row, "
                + $"the last {day:yyyy-MM-dd}, so the run stops here. That is on the market data service "
                + "side, not in the strategy: run the backtest again later.");
        }
        assembler.UseOpenInterest(days);
    }

    /// <summary>The rendering of a failed open interest read: a load failure's own message verbatim, else a short
    /// neutral note - never an exception's type or message.</summary>
    private static string Reason(Exception ex) => ex switch
    {
        OpenInterestLoadException => ex.Message,
        FormatException => "The market data service returned an answer StratVerra could not read.",
        _ => "The market data service did not answer.",
    };

    /// <summary>Streams one session's slices. When the active set changes, the fetch reopens after the slice just yielded.
    /// The last timestamp of the session yields a closing snapshot.</summary>
    private async IAsyncEnumerable<MarketSlice<OptionMarket>> StreamDayAsync(
        SliceAssembler assembler,
        DateTimeOffset open,
        DateTimeOffset close,
        decimal seedSpot,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var spot = seedSpot;
        // Starting one tick before the open lets a source that reads strictly after `from` still
        // return the opening minute's rows.
        var from = open.AddTicks(-1);
        var quotedToday = new Dictionary<int, TickRow>();
        while (true)
        {
            // The flag is cleared before the ids are snapshotted. A subscription made while this
            // fetch streams marks it dirty again and forces one more reopen.
            _dirty = false;
            var ids = _activeIds.ToArray();
            var reopen = false;
            // WithNextAsync reads one timestamp ahead, so the following minute's rows have already
            // been pulled from the source before this slice is yielded.
            await foreach (var ((t, rows), next) in WithNextAsync(ByTimestampAsync(_tickSource.StreamAsync(ids, from, close, ct), ct), ct))
            {
                MarketSlice<OptionMarket> slice;
                if (next is { } following)
                {
                    // The pulled-quote check needs the following timestamp's rows, which is why it
                    // only runs when one exists. The session's last timestamp is built from
                    // remembered rows instead.
                    var pulled = _cleaning.IsOn(QuoteRule.PulledQuote) ? PulledThisMinute(rows, quotedToday, following.Item2) : null;
                    var built = pulled is null ? rows : WithRowsBefore(rows, pulled, quotedToday);
                    slice = assembler.BuildSlice(t, built, spot, out spot, pulled);
                    // What is remembered is the built list, so a replaced row carries the prior
                    // minute's quote forward rather than the pulled one.
                    Remember(built, quotedToday);
                }
                else
                {
                    // The closing snapshot uses each contract's last remembered row for the day. A
                    // pulled or missing quote at the final minute therefore cannot set the close.
                    slice = assembler.BuildSlice(t, ClosingRows(rows, quotedToday), spot, out spot, null) with { ClosingSnapshot = true };
                }

                _currentSpot = spot;
                yield return slice;

                // The fetch reopens strictly after the slice just yielded, so no timestamp streams
                // twice when the active set changes mid-session.
                from = t;
                if (_dirty)
                {
                    reopen = true;
                    break;
                }
            }
            if (!reopen)
            {
                yield break;
            }
        }
    }

    /// <summary>Publishes the pinned series that no longer stream to the <see cref="HeldExpiryAudit"/>.</summary>
    private void PublishHeldOnly()
    {
        HeldExpiryAudit.SetHeldOnly(_pinnedSeries.Where(s => !_streamedSeries.Contains(s)));
    }

    /// <summary>Records each non-index contract's latest row of the day.</summary>
    private void Remember(List<TickRow> rows, Dictionary<int, TickRow> quotedToday)
    {
        var indexId = _catalog!.IndexSymbolId;
        foreach (var r in rows)
        {
            if (r.SymbolId == indexId)
            {
                continue;
            }
            quotedToday[r.SymbolId] = r;
        }
    }

    /// <summary>The session's closing snapshot: the index rows as they are, and for every other contract in the
    /// timestamp its latest row remembered today; a contract with no remembered row is left out.</summary>
    private List<TickRow> ClosingRows(
        List<TickRow> rows,
        Dictionary<int, TickRow> quotedToday)
    {
        var indexId = _catalog!.IndexSymbolId;
        var chain = new List<TickRow>(rows.Count);
        foreach (var r in rows)
        {
            if (r.SymbolId == indexId)
            {
                chain.Add(r);
                continue;
            }
            if (quotedToday.TryGetValue(r.SymbolId, out var prior))
            {
                chain.Add(prior);
            }
        }
        return chain;
    }

    /// <summary>The quote-pulling pass on one timestamp's rows: the contracts whose quote is far wider than the same
    /// contract's width in the neighbouring minutes. Returns null when there is nothing to pull, so the common case
    /// builds the slice from the very list the caller already holds.</summary>
    private HashSet<int>? PulledThisMinute(
        List<TickRow> rows,
        Dictionary<int, TickRow> before,
        List<TickRow> after)
    {
        var indexId = _catalog!.IndexSymbolId;
        Dictionary<int, TickRow>? afterById = null;
        HashSet<int>? pulled = null;
        foreach (var now in rows)
        {
            if (now.SymbolId == indexId)
            {
                continue;
            }

            // Only a quote wider than its own mid, and not too narrow, can be a pulled one.
            if (Width(now) is not { } width || width <= now.AskPrice!.Value - width / 2 || width < PulledWidthFloor)
            {
                continue;
            }

            // The width the neighbouring minutes print: the next one, and the prior one where it has both sides.
            afterById ??= LastRowEach(after, indexId);
            if (!afterById.TryGetValue(now.SymbolId, out var neighbour) || Width(neighbour) is not { } neighbourWidth)
            {
                continue;
            }
            // The basis is the wider of the two neighbours. A contract that was also wide a minute
            // earlier is then not flagged.
            var basis = before.TryGetValue(now.SymbolId, out var former) && Width(former) is { } formerWidth
                ? Math.Max(neighbourWidth, formerWidth)
                : neighbourWidth;

            // The basis is floored at 0.01 so that a zero-width neighbour does not turn any width
            // into a pull. For example, with neighbours 0.5 and 0.8 wide the basis is 0.8, and a
            // width of 2.4 or more is pulled.
            if (width >= PulledWidthRatio * Math.Max(basis, 0.01))
            {
                (pulled ??= []).Add(now.SymbolId);
            }
        }
        return pulled;
    }

    /// <summary>A row's ask-minus-bid width, null without both sides or without a positive ask.</summary>
    private static double? Width(TickRow row) =>
        row.BidPrice is { } b && row.AskPrice is { } a && a > 0 ? a - b : null;

    /// <summary>Each non-index contract's last row in one timestamp's rows.</summary>
    private static Dictionary<int, TickRow> LastRowEach(List<TickRow> rows, int indexId)
    {
        var map = new Dictionary<int, TickRow>(rows.Count);
        foreach (var r in rows)
        {
            if (r.SymbolId != indexId)
            {
                map[r.SymbolId] = r;
            }
        }
        return map;
    }

    /// <summary>The rows with every pulled symbol's row replaced by its prior minute's row: a copy only at a minute a pull
    /// actually fires on.</summary>
    private static List<TickRow> WithRowsBefore(
        List<TickRow> rows,
        HashSet<int> pulled,
        Dictionary<int, TickRow> before)
    {
        var replaced = new List<TickRow>(rows.Count);
        foreach (var r in rows)
        {
            replaced.Add(pulled.Contains(r.SymbolId) && before.TryGetValue(r.SymbolId, out var b) ? b : r);
        }
        return replaced;
    }

    /// <summary>Pairs each timestamp's rows with the next timestamp's, so one can be inspected against what followed it. Read exactly one
    /// timestamp ahead; the last one is paired with null.</summary>
    private static async IAsyncEnumerable<(T Item, T? Next)> WithNextAsync<T>(
        IAsyncEnumerable<T> items,
        [EnumeratorCancellation] CancellationToken ct)
        where T : struct
    {
        // The enumerator is always disposed, including when the consumer breaks off early on a
        // reopen.
        await using var e = items.GetAsyncEnumerator(ct);
        if (!await e.MoveNextAsync())
        {
            yield break;
        }
        var current = e.Current;
        while (await e.MoveNextAsync())
        {
            yield return (current, e.Current);
            current = e.Current;
        }
        yield return (current, null);
    }

    /// <summary>Groups consecutive rows that share a timestamp.</summary>
    private static async IAsyncEnumerable<(DateTimeOffset T, List<TickRow> Rows)> ByTimestampAsync(
        IAsyncEnumerable<TickRow> rows,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var group = new List<TickRow>();
        DateTimeOffset? ts = null;
        await foreach (var r in rows.WithCancellation(ct))
        {
            // Rows are assumed ordered by timestamp. A timestamp that reappears later would form a
            // separate group.
            if (ts is not null && r.Timestamp != ts)
            {
                yield return (ts.Value, group);
                group = new List<TickRow>();
            }
            group.Add(r);
            ts = r.Timestamp;
        }
        if (ts is not null && group.Count > 0)
        {
            yield return (ts.Value, group);
        }
    }

    /// <summary>The contracts currently being streamed, for a provider to seed after switching its own subscription to match.</summary>
    internal IReadOnlyCollection<int> ActiveIds => _activeIds;

    /// <summary>Loads the catalog once; a no-op when it is already loaded.</summary>
    internal async Task EnsureCatalogLoadedAsync(CancellationToken ct)
    {
        _catalog ??= await _catalogSource.LoadAsync(ct);
    }

    /// <summary>One day's underlying price from the index's lasts: the first row at or after the open, falling back to
    /// the prior session's last row.</summary>
    internal async Task<decimal?> ResolveDaySpotAsync(
        DateOnly day,
        DateTimeOffset open,
        DateTimeOffset close,
        CancellationToken ct)
    {
        var catalog = _catalog ?? throw new InvalidOperationException(CatalogNotLoaded);
        // An open that has an index row but no last price also falls through to the prior
        // session's close.
        var price = (await _tickSource.FirstAtOrAfterAsync(catalog.IndexSymbolId, open, close, ct))?.LastPrice;
        if (price is null)
        {
            price = (await _tickSource.LastBeforeAsync(catalog.IndexSymbolId, open, ct))?.LastPrice;
            if (price is not null)
            {
                _log.Warn($"No index tick at/after open on {day:yyyy-MM-dd}; anchoring on prior session close.");
            }
        }
        return PriceConversion.ToPrice(price);
    }

    /// <summary>Rebuilds the active set: the index, the standing selector's contracts, every held instrument, plus any ad-hoc
    /// <see cref="Subscribe(IEnumerable{IInstrument})"/> options, and the streamed and pinned series with them.</summary>
    internal void RebuildActiveSet(decimal spot, DateOnly day)
    {
        var catalog = _catalog ?? throw new InvalidOperationException(CatalogNotLoaded);
        _activeIds.Clear();
        _activeIds.Add(catalog.IndexSymbolId);

        // The day's series start clean and are re-added below.
        _streamedSeries.Clear();
        _pinnedSeries.Clear();

        // What the backtest still holds; the selector keeps these expiries.
        var held = AlwaysStreamed();
        if (_band is { } selector)
        {
            // The held expiries are passed so the selector can keep them, even when they fall
            // outside its normal choice.
            var standing = ResolveAgainst(catalog, selector, spot, day, held: HeldExpiries(held));
            foreach (var contract in standing)
            {
                if (catalog.ContractToId.TryGetValue(contract, out var id))
                {
                    _activeIds.Add(id);
                }
                _streamedSeries.Add((contract.Expiry, contract.Right));
            }
        }
        // Held instruments stream and count as pinned, whether or not the selector still picks them.
        foreach (var inst in held)
        {
            AddInstrumentId(catalog, inst);
            if (inst is OptionContract c)
            {
                _pinnedSeries.Add((c.Expiry, c.Right));
            }
        }
        foreach (var inst in _adHoc)
        {
            AddInstrumentId(catalog, inst);
            if (inst is OptionContract c)
            {
                _streamedSeries.Add((c.Expiry, c.Right));
            }
        }
        PublishHeldOnly();
    }

    /// <summary>Learns, for a NearestExpiries standing selector, the first quoted day of each series it could pick that
    /// the table does not hold yet, and repeats until the selection only draws on known series.</summary>
    private async Task LearnNearestPicksAsync(
        decimal spot,
        DateOnly day,
        Dictionary<(Root, DateOnly), DateOnly?> firstQuoted,
        CancellationToken ct)
    {
        // Learning only applies to a NearestExpiries selector, and only when the tick source can
        // list series. Otherwise the first-quoted table stays empty and nothing is excluded.
        if (_band is not { HasNearestExpiries: true } selector || _tickSource is not ISeriesListing series)
        {
            return;
        }

        var catalog = _catalog ?? throw new InvalidOperationException(CatalogNotLoaded);

        // This loops because excluding a not-yet-quoted series can let the selector reach further
        // expiries, whose first days then need learning too. It ends once a pass finds no unknown
        // series.
        while (true)
        {
            var candidates = ResolveAgainst(catalog, selector, spot, day, null, firstQuoted)
                .Select(c => (c.Root, c.Expiry))
                .Distinct()
                .Where(series => !firstQuoted.ContainsKey(series))
                .ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            foreach (var (root, expiry) in candidates)
            {
                // A null result is stored too, so the series counts as known and is treated as
                // quoted.
                firstQuoted[(root, expiry)] = await series.FirstQuotedAsync(root, expiry, ct);
            }
        }
    }

    private bool AddInstrumentId(SymbolCatalog catalog, IInstrument inst)
    {
        if (inst is OptionContract c)
        {
            if (catalog.ContractToId.TryGetValue(c, out var id))
            {
                return _activeIds.Add(id);
            }

            _log.Warn($"Streamed/pinned contract {c.Symbol} is not in the catalog; cannot stream it.");
        }
        return false;
    }

    private async Task PrefetchAheadAsync(DateOnly day, decimal spot, DateOnly replayableThrough, CancellationToken ct)
    {
        if (_tickSource is not ITickPrefetcher prefetcher)
        {
            return;
        }

        var daysAhead = prefetcher.DaysAhead;
        if (daysAhead <= 0)
        {
            return;
        }

        // Prefetching stops at whichever comes first, the run's end or the last completed session.
        var last = _runEnd < replayableThrough ? _runEnd : replayableThrough;
        var pinned = AlwaysStreamed().OfType<OptionContract>().ToList();
        var next = day;
        for (var named = 0; named < daysAhead; )
        {
            next = next.AddDays(1);
            if (next > last)
            {
                return;
            }
            if (!_calendar.IsTradingDay(next))
            {
                continue;
            }
            named++;

            // The forecast uses today's spot and a separate table, so learning ahead never changes
            // which series today's selection excludes.
            if (await TryLearnForecastPicksAsync(spot, next, ct))
            {
                prefetcher.Prefetch(next, ExpectedSeries(next, spot, pinned));
            }
        }
    }

    /// <summary>One forecast day's learning pass (<see cref="LearnNearestPicksAsync"/>) into the forecast table; false when
    /// it failed, and the day is then not prefetched.</summary>
    private async Task<bool> TryLearnForecastPicksAsync(decimal spot, DateOnly day, CancellationToken ct)
    {
        try
        {
            await LearnNearestPicksAsync(spot, day, _forecastFirstQuoted, ct);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private List<(Root Root, DateOnly Expiry)> ExpectedSeries(DateOnly day, decimal spot, List<OptionContract> pinned)
    {
        var catalog = _catalog ?? throw new InvalidOperationException(CatalogNotLoaded);
        var learned = _band is { } selector
            ? ResolveAgainst(catalog, selector, spot, day, held: HeldExpiries(pinned), firstQuoted: _forecastFirstQuoted)
            : Array.Empty<OptionContract>();
        return learned
            .Concat(pinned.Where(c => c.Expiry >= day))
            .Select(c => (c.Root, c.Expiry))
            .Distinct()
            .ToList();
    }

    /// <summary>One day's resolution of a selector against `catalog`, leaving out contracts not yet listed that day
    /// (<see cref="OccStrikeAdjustments.Known"/>) and, for a NearestExpiries selector, any series first quoted after the day.</summary>
    /// <param name="firstQuoted">The table the "not quoted before its day" exclusion reads; <see cref="_firstQuoted"/> when null.</param>
    private IEnumerable<OptionContract> ResolveAgainst(
        SymbolCatalog catalog,
        OptionSelector selector,
        decimal spot,
        DateOnly day,
        IReadOnlySet<DateOnly>? held = null,
        Dictionary<(Root Root, DateOnly Expiry), DateOnly?>? firstQuoted = null)
    {
        var quoted = firstQuoted ?? _firstQuoted;
        var (fromExpiry, toExpiry) = selector.ExpiryWindow(day);
        var candidates = catalog.ContractsExpiringBetween(fromExpiry, toExpiry)
            .Where(c => !OccStrikeAdjustments.Known.NotListedYet(c, day, _underlying.StrikeTick));
        if (selector.HasNearestExpiries)
        {
            // An expiry first quoted after the day isn't offered until it is.
            candidates = candidates.Where(c => !NotQuotedYet(quoted, c.Root, c.Expiry, day));
        }
        return selector.Resolve(candidates, spot, day, held);
    }

    /// <summary>The pinned option contracts' expiries.</summary>
    private static HashSet<DateOnly> HeldExpiries(IEnumerable<IInstrument> pinned) =>
        pinned.OfType<OptionContract>().Select(c => c.Expiry).ToHashSet();

    /// <summary>Whether the series is known to be first quoted after the day; a series with no known first day counts as quoted.</summary>
    private static bool NotQuotedYet(Dictionary<(Root, DateOnly), DateOnly?> firstQuoted, Root root, DateOnly expiry, DateOnly day)
    {
        // A series counts as not yet quoted only while the day is strictly before its first quoted
        // day, so it is offered on that day itself.
        return firstQuoted.TryGetValue((root, expiry), out var first) && first is { } day0 && day < day0;
    }
}
