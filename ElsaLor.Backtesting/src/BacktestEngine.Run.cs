/*
 * Drives the replay. RunAsync wires provider events, warms indicators, then for each streamed
 * slice closes the previous trading day when the day changes. It then makes the slice current in
 * EnterSlice and runs the strategy on it in RunStrategyOn. Under same-bar timing it also processes
 * the slice a second time. After the stream ends it closes the last day, logs the run-end warnings
 * and builds the result from the curves and counters. Fills from the provider and from settlement
 * follow the same path: observers, portfolio, the fill list, FillApplied, then the strategy unless
 * halted. Counters shared with the submit path drive early warnings on the sixtieth trading day
 * and the summaries at the end.
 */
using ElsaLor.Backtesting.Results;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Indicators;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

// The replay loop, its per-slice and per-day steps, and the run's warnings.
public sealed partial class BacktestEngine<TMarket>
{
    /// <summary>
    /// Replays the whole data stream through the strategy, one slice at a time and one trading
    /// day after another, and returns the result.
    /// </summary>
    public async Task<BacktestResult> RunAsync(IStrategy strategy, IStrategyContext ctx, CancellationToken cancellationToken = default)
    {
        // Must come before the first slice, since EnterSlice's ProcessSlice can raise fills and
        // status changes.
        ConnectProvider(strategy, ctx);
        // Log lines carry market time only while MarketTimeOfLine returns a value, which is from
        // the first slice until the replay ends.
        if (_config.Logger is IMarketTimeStampedLogger stamped) stamped.StampWith(MarketTimeOfLine);
        strategy.OnStart(ctx);

        // Runs once against the full history before any slice. The two counts are the indicators
        // it had to leave cold.
        var (unfollowed, notSeeded) = _indicators.WarmUp(_fullHistory.WarmupSamples, _fullHistory.WarmupInstrument);
        WarnUnwarmedIndicators(unfollowed, notSeeded);

        var cadence = strategy.Cadence;
        DateOnly? currentDay = null;
        MarketSlice<TMarket>? lastSlice = null;
        DateTimeOffset? lastOnData = null;
        try
        {
            await foreach (var slice in _data.StreamAsync(cancellationToken))
            {
                var day = _calendar.TradingDayOf(slice.Timestamp);
                // The first slice always counts as a new day. CloseDay does nothing for a null
                // day.
                var isNewDay = currentDay is null || currentDay != day;
                // The old day is closed with its own last slice before the clock moves, so expiry
                // and settlement use that day's close.
                if (isNewDay) CloseDay(currentDay, lastSlice, strategy, ctx);
                var previousDay = currentDay;
                currentDay = day;

                // EnterSlice runs first, so the strategy sees this slice's fills and clock. Under
                // next-bar timing, orders sent now first fill in the next slice's EnterSlice.
                EnterSlice(slice, day, previousDay, isNewDay, strategy, ctx);
                RunStrategyOn(slice, day, isNewDay, strategy, ctx, cadence, ref lastOnData);

                // Same-bar fill timing processes the slice again after the strategy has seen it;
                // a closing snapshot fills nothing.
                if (_config.FillTiming == FillTiming.SameBar && !slice.ClosingSnapshot)
                    _provider.ProcessSlice(slice.Market, _now);
                lastSlice = slice;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            WarnRunFailed();
            throw;
        }
        // No later slice will close the final day, so it is closed here.
        CloseDay(currentDay, lastSlice, strategy, ctx);

        // From here MarketTimeOfLine returns null, so the run-end warnings carry no market time.
        _replayEnded = true;
        WarnNeverFiredSchedules();
        WarnNoOrdersSubmitted();
        WarnOrdersRejected();
        WarnExpiredEntries();
        WarnNextSliceCloses(runEnd: true);
        WarnStaleMarks();
        WarnStackedPositions();
        WarnReversedPositions();
        WarnLargeOrders();
        WarnHalted();
        // A halted strategy gets no OnEnd, as with every other callback.
        if (!Halted) strategy.OnEnd(ctx);
        _plots.EndDay();

        return BuildResult();
    }

    /// <summary>
    /// Wires the fill and status forwarding for the run: what the provider raises becomes what
    /// this run settles, records, announces and hands the strategy.
    /// </summary>
    private void ConnectProvider(IStrategy strategy, IStrategyContext ctx)
    {
        _provider.OrderFilled += fill =>
        {
            // The observers run before ApplyFill because they compare the position held before the
            // fill with the one after it.
            ObserveClose(fill);
            ObserveSize(fill);
            var stackNote = _stacking.Observe(fill, HeldNow, _calendar.TradingDayOf(_now));
            if (stackNote is not null) _config.Logger.Warn(stackNote);
            var reverseNote = _reversals.Observe(fill, HeldNow, _calendar.TradingDayOf(_now));
            if (reverseNote is not null) _config.Logger.Warn(reverseNote);
            _portfolio.ApplyFill(fill);
            _fills.Add(fill);
            FillApplied?.Invoke(fill);
            // The fill is still applied and recorded after a halt; only the strategy stops hearing
            // of it.
            if (!Halted) strategy.OnFill(ctx, fill);
        };
        // Kept in a field so Submit can raise a refused order's Cancelled status through the same
        // path, without the provider.
        _raiseStatus = update =>
        {
            StatusApplied?.Invoke(update);
            if (!Halted) strategy.OnOrderStatus(ctx, update);
        };
        _provider.OrderStatusChanged += update =>
        {
            // Entry tracking sees the status before the strategy does.
            ObserveEntryEnd(update);
            _raiseStatus(update);
        };
    }

    /// <summary>
    /// Makes a slice current: clock, contract adjustments at a day's start, resting orders,
    /// curves, margin and the day's session.
    /// </summary>
    private void EnterSlice(MarketSlice<TMarket> slice, DateOnly day, DateOnly? previousDay,
        bool isNewDay, IStrategy strategy, IStrategyContext ctx)
    {
        // Null on the first slice, so ObserveClose cannot match an opening made before the run
        // began.
        _previousNow = _started ? _now : null;
        _now = slice.Timestamp;
        _volatility.Advance(_now);
        _current = slice.Market;
        _started = true;
        if (isNewDay) _plots.BeginDay();
        // Adjustments run only at a day's start, and before ProcessSlice, so an order resting on a
        // re-struck series is cancelled before it can fill.
        if (isNewDay && previousDay is { } gone) ApplyAdjustments(gone, day, strategy, ctx);
        // A closing snapshot applies pending cancels but fills nothing.
        if (slice.ClosingSnapshot) _provider.ApplyCancels(_now);
        else _provider.ProcessSlice(slice.Market, _now);
        // Equity is recorded after this slice's fills have been applied.
        RecordCurves(slice.Market);
        ObserveMargin(slice.Market);
        if (!Halted) SliceArrived?.Invoke();
        // A market without day prices passes Unknown, and one without an underlying price passes
        // 0.
        _day = _dayTracker.Update(
            (slice.Market as IDayPrices)?.Day ?? DaySession.Unknown,
            (slice.Market as IUnderlyingPrice)?.Underlying ?? 0m,
            isNewDay, _calendar.IsInSession(_now));
    }

    /// <summary>
    /// Runs the strategy against a slice: its day's start first when the day just began,
    /// then the indicators, fired schedule entries, and data callback that due time allows.
    /// </summary>
    private void RunStrategyOn(MarketSlice<TMarket> slice, DateOnly day, bool isNewDay,
        IStrategy strategy, IStrategyContext ctx, Cadence cadence, ref DateTimeOffset? lastOnData)
    {
        if (isNewDay)
        {
            // History is trimmed to the new day before the strategy's day start sees it.
            History = _fullHistory.Through(day);
            if (!Halted) strategy.OnDayStart(ctx);
        }
        // Indicators keep being fed after a halt. Only the strategy's callbacks stop.
        _indicators.Feed(slice.Market, _now);
        if (!Halted)
        {
            _scheduler.FireDue(_now, _calendar, ctx);
            // Halted is checked again because a schedule entry fired just above may have halted
            // the run. An enabled cadence is taken to have an interval.
            if (!Halted && cadence.IsEnabled && IsCadenceDue(ref lastOnData, _now, cadence.Interval!.Value))
                strategy.OnData(ctx);
        }
    }

    private void WarnRunFailed()
    {
        // The rejection summary is logged only when at least one trading day closed.
        if (_tradingDays > 0) WarnOrdersRejected();
        WarnExpiredEntries();
        WarnNextSliceCloses(runEnd: true);
        WarnStaleMarks();
        WarnStackedPositions();
        WarnReversedPositions();
        WarnLargeOrders();
        WarnHalted();
    }

    /// <summary>
    /// Warns that the warm-up left some indicators cold: those enabled against another instrument,
    /// and those on a price field the warm-up series cannot supply.
    /// </summary>
    private void WarnUnwarmedIndicators(int wrongInstrument, int wrongField)
    {
        // For example, 2 and 0 log one warning saying 2 enabled against another instrument were
        // left cold. Both at 0 log nothing.
        if (wrongInstrument == 0 && wrongField == 0) return;
        var parts = new List<string>();
        if (wrongInstrument > 0)
            parts.Add($"{wrongInstrument} enabled against another instrument");
        if (wrongField > 0)
            parts.Add($"{wrongField} enabled on a price field the warm-up series cannot supply (only {nameof(PriceField.Last)})");
        _config.Logger.Warn(
            $"Indicator warm-up covers only {_fullHistory.WarmupInstrument?.Symbol ?? "(no instrument)"}.{nameof(PriceField.Last)}: " +
            string.Join(", and ", parts) + " were left cold rather than warmed with a value that is not " +
            "theirs. This is separate from an indicator whose period exceeds the declared warm-up, which stays cold for a different reason.");
    }

    private BacktestResult BuildResult()
    {
        // Margin figures are zero when no day was recorded. Utilization is null then, or when
        // starting capital is not positive. A 15,000 peak against 100,000 gives 0.15, measured
        // against the capital after any fitting.
        return BacktestMetrics.Compute(_equityCurve, _fills, _startingCapital) with
        {
            UnderlyingCurve = _underlyingCurve,
            Plots = _plots.Series(),
            MarginCurve = _marginCurve,
            PeakMargin = _marginCurve.Count == 0 ? 0m : _marginCurve.Max(p => p.Requirement),
            AverageMargin = _marginCurve.Count == 0 ? 0m : _marginCurve.Average(p => p.Requirement),
            MarginUtilization = _marginCurve.Count == 0 || _startingCapital <= 0m ? null
                : (double)_marginCurve.Max(p => p.Requirement) / (double)_startingCapital,
            RejectedOrders = _rejectedOrders,
            MarginDaysSkipped = _marginDaysSkipped,
            CapitalRaisedFrom = _capitalRaisedFrom,
        };
    }

    /// <summary>
    /// End-of-day bookkeeping for a day whose last slice was seen: the early warnings, expiries
    /// and settlement, the day's margin point and its progress report. Nothing when no day began.
    /// </summary>
    private void CloseDay(DateOnly? day, MarketSlice<TMarket>? lastSlice, IStrategy strategy, IStrategyContext ctx)
    {
        // Nothing to close before the first slice.
        if (day is not { } closed || lastSlice is null) return;
        // Counted first, so the day-60 checks below fire on the sixtieth day closed.
        _tradingDays++;
        WarnNoOrdersYet();
        WarnAllOrdersRejectedYet();
        WarnQuietSchedules();
        // Settlement runs before RecordMargin, so the day's last margin sample sees the settled
        // book.
        EndOfDay(closed, lastSlice, strategy, ctx);
        WarnExpiredEntriesYet();
        RecordMargin(closed, lastSlice.Market);
        ReportDay(closed, lastSlice);
    }

    /// <summary>Tracks the day's peak margin requirement, and whether the held book could be priced.</summary>
    private void ObserveMargin(TMarket market)
    {
        if (_margin is null) return;
        var held = SignedPositions();
        var assessment = _margin.Assess(held, market);
        // An unpriced sample flags the day, but one priced sample of a held book later that day
        // still lets it be recorded.
        if (!assessment.Complete)
        {
            _dayHeldUnpriced = true;
            return;
        }
        // A priced empty book still sets a peak, normally zero, without marking the held book as
        // priced.
        if (held.Count > 0) _dayHeldPriced = true;
        // For example, samples of 1,200 then 900 leave 1,200 as the day's peak.
        _dayPeak = _dayPeak is { } peak ? Math.Max(peak, assessment.Total) : assessment.Total;
    }

    /// <summary>
    /// Records the day's peak requirement, or counts the day as skipped when the book held was
    /// never priced during it.
    /// </summary>
    private void RecordMargin(DateOnly day, TMarket market)
    {
        if (_margin is null) return;
        ObserveMargin(market);
        // Skipped only when the held book was unpriced at some point and never priced at any. A
        // single priced sample is enough to record.
        var unpriced = _dayHeldUnpriced && !_dayHeldPriced;
        var peak = _dayPeak;
        // Reset before returning so the next day starts clean, whether this day was recorded or
        // skipped.
        _dayPeak = null;
        _dayHeldPriced = false;
        _dayHeldUnpriced = false;
        // A null peak means no complete assessment at all that day.
        if (unpriced || peak is not { } requirement)
        {
            _marginDaysSkipped++;
            return;
        }
        _marginCurve.Add(new MarginPoint(day, requirement));
    }

    private void RecordCurves(TMarket market)
    {
        _equityCurve.Add(new EquityPoint(_now, Mark(market)));
        if (market is IUnderlyingPrice underlying)
            _underlyingCurve.Add(new UnderlyingPoint(_now, underlying.Underlying));
    }

    /// <summary>
    /// The portfolio's equity at <paramref name="market"/>, counting samples that held stale marks;
    /// a fully priced market becomes the last priced one.
    /// </summary>
    private decimal Mark(TMarket market)
    {
        // unquoted counts positions with no usable quote. impossible flags quotes whose mids
        // valued a spread beyond its possible worth.
        var equity = _portfolio.Equity(market, out var unquoted, out var impossible);
        if (unquoted > 0)
        {
            _staleMarkSamples++;
            if (impossible) _impossibleMarkSamples++;
            _worstStaleMarks = Math.Max(_worstStaleMarks, unquoted);
            return equity;
        }
        // Only a fully priced snapshot becomes _lastPriced, which RefuseForMargin falls back on
        // when the current one cannot price the book.
        _lastPriced = market;
        _lastPricedAt = Now;
        return equity;
    }

    /// <summary>
    /// Counts closing fills, and those closing a position opened on the slice just before.
    /// </summary>
    private void ObserveClose(Fill fill)
    {
        var closed = false;
        var nextSlice = false;
        foreach (var leg in fill.Legs)
        {
            // Read before ApplyFill, so this is the position before this fill.
            var held = _portfolio.Positions.TryGetValue(leg.Instrument, out var position) ? position.Quantity : 0;
            var after = held + leg.SignedQuantity;
            // For example, held +2 and a -1 leg leaves 1, which is a close. Held 0 and a +1 leg is
            // an opening. Held +2 and a -5 leg leaves -3, which counts as an opening because its
            // size grew.
            if (Math.Abs(after) < Math.Abs(held))
            {
                closed = true;
                // Matches a position opened or added to on the slice just before this one.
                if (_openedAt.TryGetValue(leg.Instrument, out var opened) && opened == _previousNow)
                    nextSlice = true;
            }
            else if (Math.Abs(after) > Math.Abs(held))
                _openedAt[leg.Instrument] = _now;
        }
        if (!closed) return;
        _closingFills++;
        if (nextSlice) _nextSliceCloses++;
        // The mid-run check runs after every closing fill, against the larger mid-run threshold.
        WarnNextSliceCloses(runEnd: false);
    }

    private int HeldNow(IInstrument instrument) =>
        _portfolio.Positions.TryGetValue(instrument, out var position) ? position.Quantity : 0;

    /// <summary>Tracks fills larger than <see cref="LargeOrderContracts"/> and the largest fill.</summary>
    private void ObserveSize(Fill fill)
    {
        // A fill with no legs leaves symbol null and is ignored below.
        var largest = 0;
        string? symbol = null;
        foreach (var leg in fill.Legs)
        {
            var size = Math.Abs(leg.SignedQuantity);
            if (size > largest)
            {
                largest = size;
                symbol = leg.Instrument.Symbol;
            }
        }
        if (symbol is null) return;
        var day = _calendar.TradingDayOf(_now);
        // The counter advances only for fills over the limit, and only the first of them is named
        // at once.
        if (largest > LargeOrderContracts && ++_largeOrderFills == 1)
            WarnFirstLargeOrder(largest, symbol, day);
        // The largest fill is tracked even below the limit, and is reported only when some fill
        // exceeded it.
        if (largest > (_largestOrder?.Quantity ?? 0))
            _largestOrder = (largest, symbol, day);
    }

    private void WarnFirstLargeOrder(int quantity, string symbol, DateOnly day)
    {
        _config.Logger.Warn($"An order fill traded {quantity} contracts of {symbol} on {day:yyyy-MM-dd}, the first in this run " +
            $"that traded more than {LargeOrderContracts} contracts of one contract at once. Backtest market data " +
            "carries no quote sizes, so the engine fills any quantity at the quoted price. A real order this large would move the price or go unfilled, " +
            "so the results built on this fill and on any larger one could not have been reached. Cap the contracts the strategy trades, " +
            "for example Math.Min(contracts, 100), most of all when it sizes from ctx.Equity. Later fills this large are not named one by one: the end of the run counts them.");
    }

    private void WarnLargeOrders()
    {
        if (_largeOrderFills == 0 || _largestOrder is not { } largest) return;
        _config.Logger.Warn($"{_largeOrderFills} order fill(s) traded more than {LargeOrderContracts} contracts of one contract " +
            $"at once; the largest was {largest.Quantity} contracts of {largest.Symbol} on {largest.Day:yyyy-MM-dd}. " +
            "Backtest market data carries no quote sizes, so the engine fills any quantity at the quoted price. A real order this large would move " +
            "the price or go unfilled, so the results built on these fills could not have been reached. Cap the contracts the strategy trades, " +
            "for example Math.Min(contracts, 100), most of all when it sizes from ctx.Equity.");
    }

    private void WarnStackedPositions()
    {
        if (_stacking.Note() is { } note) _config.Logger.Warn(note);
    }

    private void WarnReversedPositions()
    {
        if (_reversals.Note() is { } note) _config.Logger.Warn(note);
    }

    /// <summary>
    /// Warns once when enough closing fills, at least half of them, landed on the slice right
    /// after their position was opened.
    /// </summary>
    private void WarnNextSliceCloses(bool runEnd)
    {
        // Warns at most once per run, mid-run or at its end.
        if (_warnedNextSliceCloses) return;
        var threshold = runEnd ? NextSliceCloseRunEndCount : NextSliceCloseMidRunCount;
        // For example, mid-run 5 next-slice closes out of 9 closes gives 10 ≥ 9, which warns. 5 of
        // 11 gives 10 < 11, which does not.
        if (_nextSliceCloses < threshold || _nextSliceCloses * 2 < _closingFills) return;
        _warnedNextSliceCloses = true;
        _config.Logger.Warn($"{_nextSliceCloses} of {_closingFills} closing fill(s) landed on the very next slice after " +
            "the position was opened. The log names the exit that closed them. A profit target met one slice after entry is almost always " +
            "computed on the wrong basis: Fill.NetPrice is the WHOLE fill's net, so an entry credit must come from Fill.NetPricePerUnit, " +
            "never from NetPrice. A stop met one slice after entry was already met when the entry filled: an entry priced away from the mid, " +
            "such as a credit limit below the mid credit, opens marked against it by that gap, so a stop measured on the mark must sit further " +
            "from the entry price than the gap. Each such exit paid the spread for nothing, and the metrics describe those exits, not the strategy.");
    }

    private void WarnStaleMarks()
    {
        if (_staleMarkSamples == 0) return;
        var impossible = _impossibleMarkSamples == 0 ? "" :
            $" {_impossibleMarkSamples} of those samples had a quote for every position, but quotes " +
            "wide enough that their mids valued a spread outside anything it can be worth at expiry (a 25-point spread at 142 points, say), so they were held too.";
        _config.Logger.Warn($"{_staleMarkSamples} of {_equityCurve.Count} equity samples held every open position " +
            "at its last quoted price (its entry price if never quoted) because at least one of them " +
            "had no usable quote at that instant: none at all, or a blown-out one whose bid-ask was " +
            $"wider than its own price (up to {_worstStaleMarks} unquoted position(s) in one sample)." + impossible +
            " The whole book is held so that every leg is priced at the same instant. Those points, and any drawdown measured through them, reflect held marks rather than market ones.");
    }

    private void WarnNoOrdersYet()
    {
        if (_submittedOrders > 0 || _tradingDays != NoOrderEarlyWarningDays) return;
        _config.Logger.Warn($"No orders submitted in the first {NoOrderEarlyWarningDays} trading days of this run. " +
            "Unless this strategy is meant to trade that rarely, the remaining days will behave the same way and the run can be stopped now: " +
            "something ahead of the submit is rejecting every day (most often a credit or price threshold that cannot be met, or a chain lookup returning null).");
    }

    private void WarnAllOrdersRejectedYet()
    {
        if (_rejectedOrders == 0 || _rejectedOrders != _submittedOrders) return;
        if (_tradingDays != NoOrderEarlyWarningDays) return;
        _config.Logger.Warn($"Every one of the {_rejectedOrders} order(s) submitted in the first {_tradingDays} " +
            $"trading days was refused {RefusedFor()}. This run is producing no trades at all. Stop it and " +
            "either trade fewer contracts or start with more capital.");
    }

    /// <summary>Why the refused orders were refused: margin, cash, or both with the cash count.</summary>
    private string RefusedFor(string days = "")
    {
        if (_cashRefusals == 0) return "for margin" + days;
        if (_cashRefusals == _rejectedOrders) return "because the account did not have the cash to pay for them" + days;
        return $"for margin{days}, {_cashRefusals} of them because the account did not have the cash to pay for them";
    }

    private string RefusalDays()
    {
        // The SortedSet keeps the days in date order for Min, Max and the listed ones. The span is
        // shown only past five days.
        var span = _refusalDays.Count > 5 ? $" from {_refusalDays.Min:yyyy-MM-dd} to {_refusalDays.Max:yyyy-MM-dd}" : "";
        return $", on {_refusalDays.Count} of {_tradingDays} trading day(s){span} ({NamedDays(_refusalDays.ToArray(), 5)})";
    }

    /// <summary>The first <paramref name="named"/> days, followed by how many more there are.</summary>
    private static string NamedDays(IReadOnlyList<DateOnly> days, int named) =>
        string.Join(", ", days.Take(named).Select(d => d.ToString("yyyy-MM-dd")))
            + (days.Count > named ? $" and {days.Count - named} more" : "");

    private void WarnOrdersRejected()
    {
        if (_rejectedOrders == 0) return;
        var refused = $"{_rejectedOrders} of {_submittedOrders} order(s) were refused {RefusedFor(RefusalDays())}, so " +
            "these results are for a smaller position than the strategy asked for.";
        // With no recorded margin day, the warning explains that no peak exists instead of
        // reporting one.
        if (_marginCurve.Count == 0)
        {
            _config.Logger.Warn(refused + $" No peak requirement can be reported: all {_marginDaysSkipped} trading " +
                "day(s) were skipped because the book could not be fully priced at any point in the session.");
            return;
        }
        var peak = _marginCurve.Max(p => p.Requirement);
        _config.Logger.Warn(refused + $" The book it did hold peaked at {peak:0.00} in requirement against " +
            $"{_startingCapital:0.00} of starting capital" +
            (peak <= 0m
                ? ". The positions it carried were fully paid for, so the refusals were never about the held book. Look at what those orders would have left behind instead."
                : "."));
    }

    private void WarnNoOrdersSubmitted()
    {
        if (_tradingDays == 0 || _submittedOrders > 0) return;
        _config.Logger.Warn($"This run submitted no orders at all across {_tradingDays} trading day(s): the strategy " +
            "never called Submit. Some condition ahead of the submit rejected every day: an unreachable credit or price threshold, " +
            "or a chain lookup returning null. This is not a fill-model or pricing problem: nothing was ever offered to the fill model.");
    }

    private void WarnExpiredEntries()
    {
        if (_expiredEntries == 0) return;
        // The set of expired-entry days is unordered, so it is sorted before days are named.
        var days = NamedDays(_expiredEntryDays.Order().ToList(), 5);
        var waits = _entryWaits.Count == 0 ? "" :
            $" Of the {_entryWaits.Count} that did fill, half waited {MedianMinutes(_entryWaits)} minute(s) " +
            "or more after they were sent.";
        _config.Logger.Warn($"{_expiredEntries} entry order(s) expired at the close without filling, on {_expiredEntryDays.Count} of {_tradingDays} trading day(s) ({days}). An entry here is a Day limit " +
            "order that only opens or adds to positions. A limit fills only on a slice where the fill model's price reaches it. " +
            "The default Slippage model prices every leg at its mid moved against the order, so an entry priced at its mid cannot fill " +
            "when it is sent: it waits for the market to move its way." + waits +
            " While an entry waits, ctx.OpenOrders is not empty, so a strategy that returns on ctx.OpenOrders.Count > 0 also skips its later " +
            "entries and any exit checks behind the same guard. To fill on time, price the entry at least the slippage worse than its mid " +
            "(less credit or more debit), and wait on the order you sent rather than on all open orders.");
    }

    private void WarnExpiredEntriesYet()
    {
        if (_tradingDays != NoOrderEarlyWarningDays) return;
        // For example, on day 60 with 15 such days, 1,500 ≥ 1,500 warns. With 14 days, 1,400 <
        // 1,500 does not.
        if (_expiredEntryDays.Count * 100 < ExpiredEntryCheckPercent * _tradingDays) return;
        _config.Logger.Warn($"{_expiredEntries} entry order(s) expired unfilled at the close on {_expiredEntryDays.Count} of the first {NoOrderEarlyWarningDays} trading days. " +
            "The default Slippage model prices every leg at its mid moved against the order, so an entry priced at its mid cannot fill " +
            "when it is sent: it waits for the market to move its way, and while it waits a strategy that returns on ctx.OpenOrders.Count > 0 " +
            "skips its later entries and its exit checks. The rest of the run will likely do the same, so it can be stopped now: price the entry " +
            "at least the slippage worse than its mid, and wait on the order you sent rather than on all open orders. The end of the run counts them all.");
    }

    /// <summary>The median wait in whole minutes, the upper one for an even count.</summary>
    private static int MedianMinutes(List<TimeSpan> waits)
    {
        var minutes = waits.Select(w => (int)Math.Round(w.TotalMinutes)).Order().ToList();
        // For example, [3, 5, 8, 10] gives index 2, which is 8. The only caller passes a list that
        // is not empty.
        return minutes[minutes.Count / 2];
    }

    private void WarnQuietSchedules()
    {
        // A halted strategy's schedule is no longer warned about.
        if (Halted) return;
        foreach (var entry in _scheduler.NotFiredFor(ScheduleEarlyWarningDays))
            _config.Logger.Warn($"Schedule entry {entry} has not fired on any of the {ScheduleEarlyWarningDays} trading days " +
                "since it was scheduled: its target time is outside every slice those days had, so it will not fire on any day like them. " +
                "Note the options session closes at 16:15 ET while the data ends at 16:00, so an OnMarketClose offset later than -15 minutes never fires.");
    }

    private void WarnNeverFiredSchedules()
    {
        foreach (var entry in _scheduler.NeverFired())
            _config.Logger.Warn("Schedule entry " + entry + " never fired in this run. Its target time is outside every slice the data provided. " +
                "Note the options session closes at 16:15 ET while the data ends at 16:00, so an OnMarketClose offset later than -15 minutes never fires.");
    }

    private void EndOfDay(DateOnly day, MarketSlice<TMarket> lastSlice, IStrategy strategy, IStrategyContext ctx)
    {
        // The day's plots end even when settlement throws.
        try
        {
            EndOfDayCore(day, lastSlice, strategy, ctx);
        }
        finally
        {
            _plots.EndDay();
        }
    }

    /// <summary>
    /// Expires the day's orders, settles expiring contracts and early assignments, and marks the
    /// book again once anything settled.
    /// </summary>
    private void EndOfDayCore(DateOnly day, MarketSlice<TMarket> lastSlice, IStrategy strategy, IStrategyContext ctx)
    {
        // Day orders expire at the last slice's time, before anything settles.
        foreach (var (ticket, submitted) in _provider.ExpireDayOrders(lastSlice.Timestamp))
            _config.Logger.Warn($"Order {ticket.OrderId} was submitted at {_calendar.ToMarketTime(submitted):HH:mm} ET on {day:yyyy-MM-dd} " +
                "and expired never matched: a Day order is first eligible on the slice AFTER it is submitted, and nothing fills on the day's last " +
                "slice, the closing snapshot (16:00, or 13:00 on a half day), so an order sent on that slice or the one before it never fills. " +
                "Submit by 15:55, or use Gtc().");
        var settledBy = _calendar.LastExpirySettledBy(day);
        // Orders resting on contracts that expire by settledBy expire with them.
        foreach (var ticket in _provider.ExpireOrdersOnExpiredInstruments(settledBy, lastSlice.Timestamp))
            _config.Logger.Warn($"Order {ticket.OrderId} expired with the contracts it rested on ({day:yyyy-MM-dd}); " +
                "it could never have filled.");
        if (_settlement is null) return;
        // Early assignments and expiring settlements are both computed from the book before any of
        // their fills is applied.
        var early = _settlement.AssignEarly(_portfolio, lastSlice.Market, settledBy, lastSlice.Timestamp);
        var settled = _settlement.SettleExpiring(_portfolio, lastSlice.Market, settledBy, lastSlice.Timestamp)
            .Concat(early.Select(a => a.Fill)).ToList();
        if (settled.Count == 0) return;
        // A contract whose expiry predates this day had no session in the data and is settled at
        // this later close.
        foreach (var late in settled.SelectMany(f => f.Legs).Select(l => l.Instrument)
            .OfType<IExpiringInstrument>().Where(x => x.Expiry < day))
            _config.Logger.Warn($"{((IInstrument)late).Symbol} expired on {late.Expiry:yyyy-MM-dd}, a session this run has no data for, " +
                $"so it was settled at the close of {day:yyyy-MM-dd} instead. Its settlement price " +
                "reflects that later close.");
        // All settlement fills reach the portfolio and the strategy before any assignment is put
        // to the strategy.
        foreach (var fill in settled)
        {
            _portfolio.ApplyFill(fill);
            _fills.Add(fill);
            FillApplied?.Invoke(fill);
            if (!Halted) strategy.OnFill(ctx, fill);
        }
        foreach (var assignment in early)
            AskAboutAssignment(assignment.Notice, day, strategy, ctx);
        // An extra equity point at the last slice's time, so the curve ends the day on the settled
        // book.
        _equityCurve.Add(new EquityPoint(lastSlice.Timestamp, Mark(lastSlice.Market)));
    }

    private void ReportDay(DateOnly day, MarketSlice<TMarket> lastSlice)
    {
        // Counted apart from _tradingDays, though both advance once per closed day.
        _tradingDaysDone++;
        _config.Progress?.Report(new BacktestProgress(day, _tradingDaysDone, _portfolio.Equity(lastSlice.Market)));
    }
}
