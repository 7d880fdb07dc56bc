/*
 * Holds the engine's shared state and the order path the strategy uses through the context. Submit
 * counts every order and returns a cancelled ticket once the run has halted. When a margin model
 * and a snapshot exist, it judges the order first. A refused order is counted, logged and given a
 * Cancelled status through the same handler as provider updates, and never reaches the provider.
 * Judge projects the book with the order filled and assesses margin on it. Before the first fill
 * it may raise the starting capital; otherwise it refuses an order that lifts the requirement
 * above equity, then judges cash at the touch. Most other members forward to the provider, the
 * data source or the scheduler.
 */
using System.Globalization;
using ElsaLor.Backtesting.Execution;
using ElsaLor.Backtesting.Indicators;
using ElsaLor.Backtesting.Plots;
using ElsaLor.Backtesting.Results;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Indicators;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

/// <summary>
/// A backtest: replays market data through a <see cref="IStrategy"/>, filling its orders with a
/// simulated execution provider, and marks the portfolio at every slice. The engine is itself
/// the strategy context the strategy trades through.
/// </summary>
/// <typeparam name="TMarket">The market type the data source produces (see <see cref="MarketSlice{TMarket}"/>).</typeparam>
public sealed partial class BacktestEngine<TMarket> : IStrategyContext, IMarketView<TMarket>, IOrderFlow
    where TMarket : class, IMarketPrices
{
    /// <summary>
    /// The multiple of the first entry's margin requirement or premium that a fitted starting
    /// capital is raised to.
    /// </summary>
    internal const decimal CapitalFitHeadroom = 1.5m;

    private readonly IMarketDataSource<TMarket> _data;
    private readonly IExchangeCalendar _calendar;
    private readonly IEconomicCalendar _events;
    private readonly ISettlementModel<TMarket>? _settlement;
    private readonly IContractAdjustments? _adjustments;
    private readonly BacktestConfig _config;
    private readonly SimulatedExecutionProvider _provider;
    private readonly Scheduler _scheduler = new();
    private readonly IndicatorRegistry _indicators = new();
    private readonly DayTracker _dayTracker = new();
    private readonly StrategyHistory _fullHistory;
    private readonly Portfolio _portfolio;
    private readonly VolatilityAsOf _volatility;
    private readonly List<EquityPoint> _equityCurve = new();
    private readonly List<Fill> _fills = new();
    /// <summary>
    /// When each instrument's position last opened or grew, read by ObserveClose to spot closes on
    /// the very next slice.
    /// </summary>
    private readonly Dictionary<IInstrument, DateTimeOffset> _openedAt = new();
    /// <summary>
    /// The previous slice's time, null on the first slice.
    /// </summary>
    private DateTimeOffset? _previousNow;
    private readonly PositionStacking _stacking = new();
    private readonly ReversedPositions _reversals = new();
    private int _closingFills;
    private int _nextSliceCloses;
    private bool _warnedNextSliceCloses;
    /// <summary>
    /// Mid-run the next-slice warning needs 5 such closes; at run end 3 are enough.
    /// </summary>
    private const int NextSliceCloseMidRunCount = 5;
    private const int NextSliceCloseRunEndCount = 3;
    private readonly PlotRecorder _plots;
    private readonly List<UnderlyingPoint> _underlyingCurve = new();
    private readonly List<MarginPoint> _marginCurve = new();
    private readonly IMarginModel<TMarket>? _margin;
    private int _submittedOrders;
    private int _rejectedOrders;
    private int _cashRefusals;
    private int _tradingDays;
    /// <summary>The trading day on which the early no-order, all-refused and expired-entry checks run.</summary>
    private const int NoOrderEarlyWarningDays = 60;
    /// <summary>The share of days, in percent, with an expired entry that the early expired-entry check warns at.</summary>
    private const int ExpiredEntryCheckPercent = 25;
    private decimal _startingCapital;
    private decimal? _capitalRaisedFrom;
    private int _marginDaysSkipped;
    /// <summary>
    /// The day's peak requirement so far, or null before any complete assessment. RecordMargin
    /// resets this and the two flags below each day.
    /// </summary>
    private decimal? _dayPeak;
    private bool _dayHeldPriced;
    private bool _dayHeldUnpriced;
    /// <summary>Preflight refusals name themselves up to this many per run; the rest are only counted.</summary>
    private const int MaxLoggedRefusals = 20;
    private int _expiredEntries;
    /// <summary>
    /// Resting entry orders, keyed by id, with the time each was submitted.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _restingEntries = new();
    private readonly List<TimeSpan> _entryWaits = new();
    private readonly HashSet<DateOnly> _expiredEntryDays = new();
    private readonly SortedSet<DateOnly> _refusalDays = new();
    private DateTimeOffset _now;
    private TMarket? _current;
    /// <summary>
    /// The last snapshot that priced every position, and its market time. Used as the fallback
    /// prices for judging an order.
    /// </summary>
    private TMarket? _lastPriced;
    private DateTimeOffset _lastPricedAt;
    private int _tradingDaysDone;
    private bool _started;
    private bool _replayEnded;
    private Action<OrderStatusUpdate>? _raiseStatus;
    private DaySession _day = DaySession.Unknown;
    /// <summary>A fill trading more than this many contracts of one contract is warned about.</summary>
    public const int LargeOrderContracts = 1000;
    private int _largeOrderFills;
    private (int Quantity, string Symbol, DateOnly Day)? _largestOrder;
    private int _staleMarkSamples;
    private int _impossibleMarkSamples;
    private int _worstStaleMarks;
    private const int ScheduleEarlyWarningDays = 5;

    /// <summary>
    /// Shared verdicts: passed, and could not be priced.
    /// </summary>
    private static readonly Verdict Pass = new(null, false);
    private static readonly Verdict Unpriced = new(null, true);

    // The constructor, its setup and members are in BacktestEngine.Setup.cs; RunAsync is in BacktestEngine.Run.cs; strategy halts in BacktestEngine.Halt.cs.

    /// <inheritdoc />
    public IExchangeCalendar Calendar => _calendar;
    /// <inheritdoc />
    public IEconomicCalendar Events => _events;
    /// <inheritdoc />
    public IPortfolio Portfolio => _portfolio;

    /// <summary>How many orders this run has refused for margin or cash.</summary>
    public int RejectedOrders => _rejectedOrders;

    /// <summary>The strategy's history up to the current trading day.</summary>
    public StrategyHistory History { get; private set; } = StrategyHistory.Empty;

    /// <summary>Raised after each slice is made current, while the strategy has not halted.</summary>
    public event Action? SliceArrived;

    /// <summary>Raised for every fill applied to the portfolio.</summary>
    public event Action<Fill>? FillApplied;

    /// <summary>Raised for every order status change.</summary>
    public event Action<OrderStatusUpdate>? StatusApplied;

    // Never raised by a backtest.
    event Action<OrderActionRefused> IOrderFlow.ActionRefused
    {
        // Handlers are accepted and dropped, since nothing here raises the event.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public OrderTicket Submit(Order order)
    {
        // Counted before the halt check, so orders sent after a halt also count as submitted.
        _submittedOrders++;
        if (Halted)
        {
            // The provider never sees this order, and no status update is raised for it.
            var halted = new OrderTicket(order.Id);
            halted.SetStatus(OrderStatus.Cancelled);
            return halted;
        }
        Refusal? refusal;
        // Judged only when a margin model exists and a slice has arrived. Before the first slice,
        // orders go straight to the provider.
        if (_margin is not null && _current is not null && (refusal = RefuseForMargin(order)) is not null)
        {
            _rejectedOrders++;
            if (refusal.ForCash) _cashRefusals++;
            _refusalDays.Add(_calendar.TradingDayOf(_now));
            LogRefusal(refusal.Reason);
            var refused = new OrderTicket(order.Id);
            refused.SetStatus(OrderStatus.Cancelled);
            // Raised through the stored handler, so StatusApplied and the strategy see the refusal
            // even though the provider never saw the order.
            _raiseStatus?.Invoke(new OrderStatusUpdate(order.Id, OrderStatus.Cancelled, _now));
            return refused;
        }
        // Decided before the provider takes the order, against the positions held before any fill.
        var entry = IsEntry(order);
        var ticket = _provider.Submit(order);
        if (entry) _restingEntries[order.Id] = _now;
        return ticket;
    }

    /// <summary>
    /// A Day limit that is not marketable and only opens or adds to what the account holds:
    /// the orders whose expiry unfilled is counted.
    /// </summary>
    private bool IsEntry(Order order) =>
        order.Type == OrderType.Limit && !order.Marketable && order.TimeInForce == TimeInForce.Day &&
            order.Legs.All(leg =>
            {
                // For example, held -2 and a sell leg keeps the same sign, so it adds. Held +2 and
                // a sell leg would reduce, so it is not an entry.
                var held = _portfolio.Positions.TryGetValue(leg.Instrument, out var p) ? p.Quantity : 0;
                return held == 0 || Math.Sign(held) == Math.Sign(leg.SignedQuantity);
            });

    /// <summary>
    /// Stops tracking a resting entry when it ends, recording how long a filled one waited and
    /// counting an expired one with its day; an order this run did not rest is never matched.
    /// </summary>
    private void ObserveEntryEnd(OrderStatusUpdate update)
    {
        // A partial fill also ends tracking, but records no wait.
        if (update.Status is not (OrderStatus.Filled or OrderStatus.PartiallyFilled or OrderStatus.Expired)) return;
        // Remove returns false for orders that were never entries, which are ignored.
        if (!_restingEntries.Remove(update.OrderId, out var since)) return;
        if (update.Status == OrderStatus.Filled) _entryWaits.Add(update.Time - since);
        else if (update.Status == OrderStatus.Expired)
        {
            _expiredEntries++;
            _expiredEntryDays.Add(_calendar.TradingDayOf(update.Time));
        }
    }

    /// <summary>
    /// Decides whether <paramref name="order"/> is affordable on the current snapshot, or
    /// <c>null</c> when it is. When the current snapshot cannot price the book, the order is
    /// judged at the last snapshot that priced every position, if there is one.
    /// </summary>
    private Refusal? RefuseForMargin(Order order)
    {
        // The current snapshot is judged with no earlier minute named.
        var (refusal, unpriced) = Judge(order, _current!, null);
        // The fallback is used only when the current snapshot could not price the book and a
        // different, fully priced one exists. An unpriced verdict without one leaves no refusal,
        // so the order goes through.
        if (unpriced && _lastPriced is { } last && !ReferenceEquals(last, _current))
            refusal = Judge(order, last, _lastPricedAt).Refusal;
        return refusal;
    }

    /// <summary>
    /// The verdict on <paramref name="order"/> with <paramref name="market"/> as its prices:
    /// unpriced when the margin or the equity cannot be measured, raising the starting capital
    /// before the first fill when the run fits it, refused for margin when the order would raise
    /// the requirement above equity, and otherwise judged on cash.
    /// </summary>
    private Verdict Judge(Order order, TMarket market, DateTimeOffset? pricedAt)
    {
        var projected = ProjectedPositions(order);
        var requirement = _margin!.Assess(projected, market);
        // If margin cannot be measured on these prices, the order is not judged here.
        if (!requirement.Complete) return Unpriced;

        // Equity is always measured on the current snapshot. Stale marks are tolerated only when
        // judging at an earlier fully priced minute.
        var equity = _portfolio.Equity(_current!, out var staleness);
        if (staleness > 0 && pricedAt is null) return Unpriced;
        var cost = CostAtTheTouch(order, market);
        // Every order before the first fill passes. For example, a 8,000 requirement against
        // 10,000 of equity gives 12,000 > 10,000, so the capital is raised.
        if (_config.FitStartingCapital && _fills.Count == 0)
        {
            var premium = Math.Max(0m, cost ?? 0m);
            if (Math.Max(requirement.Total, premium) * CapitalFitHeadroom > equity)
                RaiseCapitalToFit(requirement, premium);
            return Pass;
        }
        // A requirement within equity leaves only the cash check.
        if (requirement.Total <= equity) return RefuseForCash(order, market, requirement, cost, pricedAt);
        // Above equity, the order still passes to the cash check when it does not raise the
        // current requirement, as a risk-reducing order would.
        var current = _margin.Assess(SignedPositions(), market);
        if (!current.Complete) return Unpriced;
        if (requirement.Total > current.Total)
        {
            var largest = requirement.Largest;
            return new Verdict(new Refusal(
                $"Order {order.Id} was refused: it would leave the account requiring {requirement.Total:0.00} in margin against {equity:0.00} of equity"
                + (largest is null ? "." : $", the largest single requirement being {largest.Requirement:0.00} for the {largest.Label}.{HoldingsAfter(largest, projected)}")
                + JudgedAt(pricedAt) + " " + Remedy(order), false), false);
        }
        return RefuseForCash(order, market, requirement, cost, pricedAt);
    }

    /// <summary>
    /// The clause naming the earlier minute an order was judged at, or nothing when it was judged
    /// at this minute.
    /// </summary>
    private string JudgedAt(DateTimeOffset? pricedAt) =>
        pricedAt is not { } at ? "" :
            $" Judged at {Minute(at)} prices, the last minute that priced every position held: this minute could not.";

    /// <summary>The minute rendered as HH:mm, with the date only when not today's.</summary>
    private string Minute(DateTimeOffset at) =>
        at.ToString(at.Date == Now.Date ? "HH:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Refuses an order the account's cash cannot pay for, unless it only closes positions or
    /// lowers the margin requirement.
    /// </summary>
    private Verdict RefuseForCash(Order order, TMarket market, MarginAssessment projected, decimal? cost, DateTimeOffset? pricedAt)
    {
        // An order that only closes always passes the cash check.
        if (IsPureClose(order)) return Pass;
        if (cost is not { } price) return Unpriced;
        // Credits and debits the cash covers pass. For example, 500 in cash against a 600 debit
        // goes on to the margin comparison.
        if (price <= 0m || _portfolio.Cash - price >= 0m) return Pass;
        var current = _margin!.Assess(SignedPositions(), market);
        if (!current.Complete) return Unpriced;
        // A short-cash order still passes when it lowers the requirement.
        if (projected.Total < current.Total) return Pass;
        return new Verdict(new Refusal($"Order {order.Id} was refused: the account cannot pay for it. It costs {price:0.00} at "
            + (pricedAt is { } at ? $"the {Minute(at)} bid and ask, and the account has " : "the current bid and ask, and the account has ")
            + $"{_portfolio.Cash:0.00} in cash. Options "
            + "bought are paid for in full: their value cannot be borrowed against to buy more." + JudgedAt(pricedAt)
            + " " + Remedy(order), true), false);
    }

    /// <summary>
    /// What the order costs crossed at the touch: each leg at its ask when bought and its bid when
    /// sold, or at its mark when that side is missing, times its quantity and multiplier;
    /// <c>null</c> when a leg has no usable quote.
    /// </summary>
    private static decimal? CostAtTheTouch(Order order, TMarket market)
    {
        var cost = 0m;
        foreach (var leg in order.Legs)
        {
            // A missing or blown-out quote leaves the cost unknown, and Judge treats that as
            // unpriced when it reaches the cash check.
            if (market.GetQuote(leg.Instrument) is not ({ IsBlownOut: false } q)) return null;
            // Buys cross at the ask and sells at the bid. A missing side falls back to the mark.
            var mark = leg.SignedQuantity > 0 ? q.Ask : q.Bid;
            var per = mark ?? MarkPrice.From(q);
            if (per is not { } share) return null;
            // For example, buying 2 at a 1.50 ask with multiplier 100 adds 300, and selling 2 at a
            // 1.40 bid adds -280, for a 20 debit. A net credit is negative.
            cost += leg.SignedQuantity * share * leg.Instrument.Multiplier;
        }
        return cost;
    }

    /// <summary>
    /// Raises the run's starting capital to <see cref="CapitalFitHeadroom"/> times the larger of
    /// the first entry's margin requirement and its premium, rounded up to two significant
    /// figures, shifting the equity recorded so far by the same amount.
    /// </summary>
    private void RaiseCapitalToFit(MarginAssessment assessment, decimal premium)
    {
        var sizedOnPremium = premium > assessment.Total;
        // For example, a 8,000 requirement and a 3,000 premium give 8,000 × 1.5 = 12,000, which
        // stays 12,000.
        var raised = RoundUpToTwoSignificantFigures(Math.Max(assessment.Total, premium) * CapitalFitHeadroom);
        var shortfall = raised - _startingCapital;
        // The shortfall goes in as cash and is added to every recorded equity point, so the curve
        // reads as if the run had started at the raised capital.
        _portfolio.AddCash(shortfall);
        for (var i = 0; i < _equityCurve.Count; i++)
            _equityCurve[i] = _equityCurve[i] with { Equity = _equityCurve[i].Equity + shortfall };
        var largest = assessment.Largest;
        var first = sizedOnPremium
            ? $"The first entry needed {premium:0.00} to pay its premium"
            : $"The first entry needed {assessment.Total:0.00} in margin" + LargestRequirementAside(largest);
        _config.Logger.Warn($"Starting capital raised from {_startingCapital:0.00} to {raised:0.00} before the first trade. "
            + $"{first}, and this run fits its starting capital to its first entry: {CapitalFitHeadroom:0.0} times "
            + $"that {(sizedOnPremium ? "premium" : "requirement")}, rounded up, so one losing trade does not "
            + $"leave it unable to open the next. Every return and ratio in this run is measured against {raised:0.00}.");
        // Keeps the first original capital if several orders before the first fill each raise it.
        _capitalRaisedFrom ??= _startingCapital;
        _startingCapital = raised;
    }

    /// <summary>
    /// What the group would hold with the order filled, one signed quantity and symbol per
    /// holding, or nothing when it would hold none.
    /// </summary>
    private static string HoldingsAfter(MarginGroup group, IReadOnlyDictionary<IInstrument, int> positions)
    {
        var holdings = group.Legs.Select(i => (quantity: positions.GetValueOrDefault(i), symbol: i.Symbol))
            .Where(l => l.quantity != 0).Select(l => l.quantity.ToString("+0;-0", CultureInfo.InvariantCulture) + " " + l.symbol)
            .ToList();
        return holdings.Count == 0 ? "" : " With this order filled, that group would hold " + JoinAnd(holdings) + ".";
    }

    /// <summary>The items joined as the rest of this engine's messages are punctuated.</summary>
    private static string JoinAnd(IReadOnlyList<string> items) => items.Count == 1
        ? items[0]
        : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];

    /// <summary>
    /// The largest single requirement as an aside, or nothing when there is no group to name.
    /// </summary>
    private static string LargestRequirementAside(MarginGroup? largest) => largest is null
        ? ""
        : $" (the largest single requirement being {largest.Requirement:0.00} for the {largest.Label})";

    /// <summary>
    /// <paramref name="value"/> rounded up to two significant figures.
    /// </summary>
    private static decimal RoundUpToTwoSignificantFigures(decimal value)
    {
        // For example, 12,345 moves through units 10, 100 and 1,000, then ceil(12.345) × 1,000
        // gives 13,000. A value under 100 is rounded up to a whole number.
        var unit = 1m;
        while (value / unit >= 100m) unit *= 10m;
        return Math.Ceiling(value / unit) * unit;
    }

    /// <summary>
    /// What a refused order should do instead: close a whole position in one combo order when it
    /// only closes, cancel the unfilled entry it would otherwise offset, or trade smaller.
    /// </summary>
    private string Remedy(Order order)
    {
        // Only a pure close is told to close every leg in one combo order.
        if (IsPureClose(order)) return
            "This order only closes existing positions, so its size is not the problem: closing part " +
            "of a defined-risk group strips the protection from what is left. Close every leg of the " +
            "position in ONE combo order instead.";
        if (UnfilledEntryItCloses(order) is var (instrument, queued, bought))
            return $"The account holds none of {instrument.Symbol}, so this order would open a " +
                $"position in it, not close one. Order {queued} to {(bought ? "buy" : "sell")} it is still working: the strategy is " +
                "closing an entry that has not filled. Cancel that order instead, and close only what has filled. ctx.CloseAll() does both.";
        return "Trade fewer contracts, or start the run with more capital.";
    }

    /// <summary>
    /// The working order with a leg on the opposite side of one of this order's legs in an
    /// instrument the account does not hold: its instrument, id and whether it buys.
    /// <c>null</c> when there is none.
    /// </summary>
    private (IInstrument Instrument, Guid Order, bool Bought)? UnfilledEntryItCloses(Order order)
    {
        var held = SignedPositions();
        foreach (var leg in order.Legs)
        {
            // Only legs on instruments the account does not hold can be closing an unfilled entry.
            if (held.GetValueOrDefault(leg.Instrument) != 0) continue;
            foreach (var queued in _provider.WorkingOrders)
            {
                // A working order with a leg on the opposite side of this leg, in the same
                // instrument.
                var counter = queued.Legs.FirstOrDefault(l => l.Instrument.Equals(leg.Instrument)
                    && Math.Sign(l.SignedQuantity) == -Math.Sign(leg.SignedQuantity));
                if (counter is not null) return (leg.Instrument, queued.Id, counter.SignedQuantity > 0);
            }
        }
        return null;
    }

    /// <summary>
    /// Whether every leg of the order only reduces a held position, never opening or reversing
    /// one; an order without legs is not a close.
    /// </summary>
    private bool IsPureClose(Order order)
    {
        var held = SignedPositions();
        foreach (var leg in order.Legs)
        {
            var current = held.GetValueOrDefault(leg.Instrument);
            // A leg on an instrument not held would open a position.
            if (current == 0) return false;
            // A leg on the same side as the holding would add to it.
            if (Math.Sign(leg.SignedQuantity) == Math.Sign(current)) return false;
            // A leg larger than the holding would reverse it.
            if (Math.Abs(leg.SignedQuantity) > Math.Abs(current)) return false;
        }
        // The loop passes an order without legs, so it is rejected here.
        return order.Legs.Count > 0;
    }

    /// <summary>
    /// Warns once per refused order, up to <see cref="MaxLoggedRefusals"/> per run, then notes
    /// that only the run-end summary reports the rest.
    /// </summary>
    private void LogRefusal(string reason)
    {
        // Submit has already counted this refusal. For example, the 20th refusal is logged along
        // with the closing note, and the 21st is not logged.
        if (_rejectedOrders > MaxLoggedRefusals) return;
        _config.Logger.Warn(reason);
        if (_rejectedOrders == MaxLoggedRefusals)
            _config.Logger.Warn($"{MaxLoggedRefusals} margin refusals have been logged for this run. Further " +
                "refusals will not be logged individually; the run-end summary reports the total.");
    }

    /// <summary>The account's held positions as per-instrument signed quantities.</summary>
    private Dictionary<IInstrument, int> SignedPositions()
    {
        var result = new Dictionary<IInstrument, int>();
        foreach (var position in _portfolio.OpenPositions)
            result[position.Instrument] = position.Quantity;
        return result;
    }

    /// <summary>The held positions with <paramref name="order"/> filled onto them.</summary>
    private Dictionary<IInstrument, int> ProjectedPositions(Order order)
    {
        var result = SignedPositions();
        foreach (var leg in order.Legs)
            result[leg.Instrument] = result.GetValueOrDefault(leg.Instrument) + leg.SignedQuantity;
        return result;
    }

    /// <inheritdoc />
    public void Cancel(OrderTicket ticket) => _provider.Cancel(ticket);

    /// <inheritdoc />
    public void Modify(OrderTicket ticket, decimal newNetLimit) => _provider.Modify(ticket, newNetLimit);

    /// <inheritdoc />
    public IReadOnlyList<OrderTicket> OpenOrders => _provider.GetOpenOrders();

    /// <inheritdoc />
    public ISchedule Schedule => _scheduler;

    /// <inheritdoc />
    public void Subscribe(IEnumerable<IInstrument> instruments) => _data.Subscribe(instruments);

    /// <inheritdoc />
    public void Subscribe(UniverseSpec spec) => _data.Subscribe(spec);

    /// <inheritdoc />
    public void Unsubscribe(IEnumerable<IInstrument> instruments) => _data.Unsubscribe(instruments);

    /// <inheritdoc />
    public IStrategyLogger Log => _config.Logger;

    /// <inheritdoc />
    public IIndicatorRegistry Indicators => _indicators;

    /// <inheritdoc />
    public DaySession Day => _day;

    /// <inheritdoc />
    public void Plot(string name, decimal? value) => _plots.Plot(name, value, _started ? _now : null);

    /// <inheritdoc />
    public void HaltAndFlatten(string reason)
    {
        // A second call does nothing. Before the first slice the halt has no day.
        if (Halted) return;
        Halt(_started ? _calendar.TradingDayOf(_now) : null, "The strategy asked to stop: " + HaltReason.Sentence(reason));
    }

    /// <summary>The outcome of judging an order: a refusal, or none, and whether it could not be priced.</summary>
    private readonly record struct Verdict(Refusal? Refusal, bool Unpriced);

    /// <summary>Why an order was refused, and whether it was about cash rather than margin.</summary>
    private sealed record Refusal(string Reason, bool ForCash);
}
