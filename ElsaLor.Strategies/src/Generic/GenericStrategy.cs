using System.Globalization;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Generic;

// The interpreter behind every strategy defined as configuration.
public sealed class GenericStrategy : OptionStrategyBase
{
    // Minute-of-day; the schedule has minute granularity by construction.
    private const string HourMinuteFormat = @"hh\:mm";

    // The exchange's regular close in market time; an event exit never reaches past it.
    internal static readonly TimeOnly EventExitClose = new(16, 0);

    private readonly GenericStrategyConfig _config;
    private readonly TimeSpan[] _entryTimes;
    private readonly int _dteMin;
    private readonly int _dteMax;
    private readonly IndicatorBank _bank;
    /// <summary>
    /// Null for a group when neither it nor the entry declares a condition.
    /// </summary>
    private readonly ConditionEvaluator?[] _gateFor;

    // The held record of an open combination. Credit is signed, positive a credit and negative a debit,
    // priced per contract; contracts is the lot count it was entered with. Confirmed is set once the
    // account is seen holding its short legs.
    private sealed record GroupPosition(
        LegGroup Spec,
        IReadOnlyList<HeldSide> Sides,
        decimal Credit,
        DateOnly Expiry,
        int Contracts)
    {
        public bool Confirmed { get; set; }

        /// <summary>
        /// False while closing and after close; ReconcileClosed then drops the position from _open.
        /// </summary>
        public bool Open { get; set; } = true;

        public bool EventExitLogged { get; set; }

        public OrderTicket? Stop { get; set; }

        // The ticket that closed this position, kept only until the close is known to have filled.
        public OrderTicket? CloseTicket { get; set; }

        // The close mark of the entry, in the same sense as Credit; a stop and a profit target are
        // measured from it.
        public decimal? EntryMark { get; set; }
    }

    private readonly List<GroupPosition> _open = [];

    // The client ids of the stop orders this strategy placed; every other resting order is the entry's
    // and the stop loss is managed only while nothing else is resting.
    private readonly HashSet<Guid> _stopOrderIds = [];

    // Combinations whose close order is resting, until a fill confirms the close or discards them.
    private readonly List<GroupPosition> _closing = [];

    // Stops retired when their position closed. Their cancels may not be final, so the position is
    // revisited until its stop no longer works.
    private readonly List<GroupPosition> _retired = [];

    // Retired stops whose cancel the broker has refused; cleared when a fresh cancel is sent.
    private readonly HashSet<Guid> _stopCancelRefused = [];

    private readonly int[] _entriesToday;
    private readonly DateTimeOffset?[] _lastEntryAt;

    // Every evaluator the bank owes an update: the entry gate's, and each group's own gate's.
    private readonly List<ConditionEvaluator> _evaluators = [];
    private bool _eventGateLogged;
    private bool _eventExitWaitLogged;
    private bool _eventExitCoverageLogged;

    public GenericStrategy(GenericStrategyConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.Validate();
        _config = config;

        // A malformed time throws here, at construction.
        _entryTimes = config.Entry is ScheduleEntry s
            ? (from t in s.TimesEt select ParseTime(t)).ToArray()
            : [];

        // A fixed Dte makes the band a single day; otherwise both bounds rely on Validate having
        // required them.
        if (config.Universe.Dte is int dte)
            _dteMin = _dteMax = dte;
        else
        {
            _dteMin = config.Universe.DteMin!.Value;
            _dteMax = config.Universe.DteMax!.Value;
        }

        // All declared indicators bind once, here. Each group's own condition gates that group, and a
        // group without one adopts the entry's as its gate.
        _bank = new IndicatorBank(new[] { config.Entry.When }
            .Concat(config.Groups.Select(g => g.When)));
        ConditionEvaluator? entryEvaluator = null;
        if (config.Entry.When is { } entryWhen)
        {
            entryEvaluator = new ConditionEvaluator(entryWhen);
            _evaluators.Add(entryEvaluator);
        }

        _gateFor = new ConditionEvaluator?[config.Groups.Count];
        for (var i = 0; i < config.Groups.Count; i++)
            if (config.Groups[i].When is { } own)
            {
                var evaluator = new ConditionEvaluator(own);
                _evaluators.Add(evaluator);
                _gateFor[i] = evaluator;
            }
            else
                _gateFor[i] = entryEvaluator;

        // Per-group counters for this session, reset at day start.
        _entriesToday = new int[config.Groups.Count];
        _lastEntryAt = new DateTimeOffset?[config.Groups.Count];
    }

    private static TimeSpan ParseTime(string s) =>
        TimeSpan.TryParseExact(s, HourMinuteFormat, CultureInfo.InvariantCulture, out var t)
            ? t
            : throw new ArgumentException($"Invalid entry time '{s}'; expected 'HH:mm'.");

    public override OptionSelector DefineUniverse()
    {
        var roots = _config.Universe.Roots
            .Select(r => new Root(r.ToUpperInvariant()))
            .ToArray();

        OptionSelector s = OptionSelector.All.Roots(roots);

        return _config.Universe.Dte is int fixedDte
            ? s.Dte(fixedDte)
            : s.DteBetween(_dteMin, _dteMax);
    }

    public override OptionSelector DefineBand(OptionSelector universe)
    {
        // When every leg shares one right, the chain left to select carries only the right the strategy
        // will actually trade.
        OptionSelector band = universe.AroundSpot(_config.Band.AroundSpotPct / 100m);
        Right[] rights = _config.Groups.SelectMany(g => g.Legs).Select(l => ParseRight(l.Right)).Distinct().ToArray();
        // A mix of rights keeps the whole band. Any right other than "call" counts as a put.
        return rights.Length == 1 ? band.ForRight(rights[0]) : band;
    }

    public override Cadence Cadence => Cadence.EveryMinute;

    public override void OnStart(IOptionContext ctx)
    {
        _bank.Register(ctx.Indicators, ctx.UnderlyingInstrument);
        _bank.LogRegistrations(ctx.Log);
        foreach (var t in _entryTimes)
            ctx.Schedule.At(t, Enter); // t is in the exchange's time (Et)

        ctx.ActionRefused += OnActionRefused;
    }

    private void OnActionRefused(OrderActionRefused refused)
    {
        // Only refused cancels of this strategy's own stops are tracked; other refusals are
        // ignored.
        if (refused.Action == RefusedAction.Cancel && _stopOrderIds.Contains(refused.OrderId))
            _stopCancelRefused.Add(refused.OrderId);
    }

    public override void OnDayStart(IOptionContext ctx)
    {
        // Only the count resets. _lastEntryAt is kept, so a cooldown spans the day boundary.
        Array.Clear(_entriesToday);
        _eventGateLogged = false;
        _eventExitWaitLogged = false;
        _eventExitCoverageLogged = false;
    }

    // At a scheduled time, take the groups the underlying conditions allow.
    private void Enter(IOptionContext ctx)
    {
        // The calendar date of ctx.Now in its own offset.
        var today = DateOnly.FromDateTime(ctx.Now.DateTime);
        DateOnly? expiry = GenericSelection.NearestInBandExpiry(ctx.Chain, today, _dteMin, _dteMax);
        if (expiry is null)
            return;   // no expiry in the band today

        for (var g = 0; g < _config.Groups.Count; g++)
        {
            if (!GateOpen(g, ctx))
                continue;   // this group's gate is not true

            if (!EventGateOpen(g, ctx))
                continue;   // this session is not an entry session, or the group's exit is not settled

            TryEnterGroup(ctx, _config.Groups[g], expiry.Value);
        }
    }

    // Each group faces the entry's own event-day filter and its own exit's: a group whose exit event is
    // already past cannot enter safely, while another with its own exit may still enter.
    private bool EventGateOpen(int groupIndex, IOptionContext ctx) =>
        EventDaysOpen(ctx) && EventExitOpen(groupIndex, ctx);

    // The whole-block question: does this session's day pass the entry's event-day filter at all.
    private bool EventDaysOpen(IOptionContext ctx)
    {
        if (_config.Entry.EventDays is not { } filter)
            return true;

        var today = DateOnly.FromDateTime(ctx.Now.DateTime);
        var kinds = EventKinds(filter.Kinds);

        try
        {
            // Each kind is asked alone so the log can name the ones that hold.
            var held = kinds.Where(kind => ctx.Events.IsEventDay(today, [kind])).ToList();
            // Any mode other than "skip" enters only on a day holding at least one listed kind.
            if (filter.Mode == "skip")
            {
                if (held.Count == 0)
                    return true;

                LogEventGateOnce(ctx, $"Skipped entry: {JoinKinds(held)} day, {Iso(today)}.");
                return false;
            }

            if (held.Count > 0)
                return true;

            LogEventGateOnce(ctx, $"Skipped entry: not an event day ({string.Join(", ", kinds.Select(EconomicEventKindNames.Display))}), {Iso(today)}.");
            return false;
        }
        catch (EconomicCalendarCoverageException ex)
        {
            // A calendar without coverage bars entry here. In the same case, EventExitDue leaves a
            // held position to its other exits.
            LogEventGateOnce(ctx, CoverageMessage(ex));
            return false;
        }
    }

    private static string CoverageMessage(EconomicCalendarCoverageException ex) =>
        ex.BeforeKnownFrom
            ? $"Not entering: the event calendar starts on {Iso(ex.KnownFrom!.Value)}."
            : ex.KnownThrough is { } through
                ? $"Not entering: the event calendar for {EconomicEventKindNames.Display(ex.Kind)} ends on {Iso(through)}."
                : $"Not entering: the event calendar has no data for {EconomicEventKindNames.Display(ex.Kind)}.";

    // One reason per session, not one per entry check: the day-gate is consulted many times.
    private void LogEventGateOnce(IOptionContext ctx, string message)
    {
        if (_eventGateLogged)
            return;

        _eventGateLogged = true;
        ctx.Log.Info(message);
    }

    /// <summary>
    /// Names that do not parse are dropped, and Distinct and Order give one stable list per set of
    /// names.
    /// </summary>
    private static List<EconomicEventKind> EventKinds(IReadOnlyList<string> wireKinds) =>
        wireKinds.Select(k => EconomicEventKindNames.TryParse(k, out var kind) ? (EconomicEventKind?)kind : null)
            .OfType<EconomicEventKind>()
            .Distinct()
            .Order()
            .ToList();

    private bool EventExitOpen(int groupIndex, IOptionContext ctx)
    {
        var spec = _config.Groups[groupIndex];
        if (spec.EventExit is not { } filter)
            return true;

        EconomicEvent next;
        try
        {
            next = ctx.Events.Next(EventKinds(filter.Kinds).ToArray());
        }
        catch (EconomicCalendarCoverageException ex)
        {
            // One coverage message per session, shared by every group.
            if (_eventExitCoverageLogged)
                return false;
            _eventExitCoverageLogged = true;
            ctx.Log.Info(CoverageMessage(ex));
            return false;
        }

        // Strictly before the threshold: at the threshold the exit is already due.
        if (ctx.Now < EventExitTime(next, filter.MinutesBefore, ctx.Calendar))
            return true;

        if (!_eventExitWaitLogged)
        {
            _eventExitWaitLogged = true;
            ctx.Log.Info($"Skipped entry for {spec.Name ?? $"group {groupIndex + 1}"}: waiting for {EconomicEventKindNames.Display(next.Kind)} at {EventClock(next, ctx.Calendar)}.");
        }
        return false;
    }

    private static string EventClock(EconomicEvent e, IExchangeCalendar calendar) =>
        calendar.ToMarketTime(e.At).ToString("HH:mm", CultureInfo.InvariantCulture) + " ET";

    // The event exit is due once the next listed event's exit time has passed; it is logged once per
    // position. A calendar that cannot answer leaves the position to its other exits.
    // Mutates its own position; an exit order may still be declined, and the position is the broker's.
    private static bool EventExitDue(IOptionContext ctx, GroupPosition p)
    {
        if (p.Spec.EventExit is not { } filter)
            return false;

        EconomicEvent next;
        try
        {
            next = ctx.Events.Next(EventKinds(filter.Kinds).ToArray());
        }
        catch (EconomicCalendarCoverageException)
        {
            return false;
        }

        if (ctx.Now < EventExitTime(next, filter.MinutesBefore, ctx.Calendar))
            return false;

        // Already logged but still due: the flag only silences the message.
        if (p.EventExitLogged)
            return true;

        p.EventExitLogged = true;
        var at = ctx.Calendar.ToMarketTime(next.At);
        ctx.Log.Info($"Closing {Describe(p)}: {EconomicEventKindNames.Display(next.Kind)} at {at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} ET, {filter.MinutesBefore} minutes before.");
        return true;
    }

    // The moment the exit comes due: measured on event time, within the event's own day — never against
    // whichever day the wall clock happens to be.
    internal static DateTimeOffset EventExitTime(EconomicEvent e, int minutesBefore, IExchangeCalendar calendar)
    {
        var lead = TimeSpan.FromMinutes(minutesBefore);
        var day = calendar.TradingDayOf(e.At);
        // The threshold stays at event time minus the lead only while it lands inside the event's
        // own session and the event is no later than that session's exit close. For example, an
        // event at 14:00 ET with a 30-minute lead is due at 13:30.
        var traded = calendar.IsTradingDay(day);

        // This session's own window: from the open the threshold can reach into, to the close it cannot.
        if (traded && calendar.SessionOpen(day) <= e.At - lead && e.At <= ExitClose(day, calendar))
            return e.At - lead;

        // Otherwise measured from the last close at or before the event.
        var anchor = traded && ExitClose(day, calendar) < e.At
            ? ExitClose(day, calendar)
            : ExitClose(calendar.PreviousTradingDay(day), calendar);
        // With a 30-minute lead, an event at 17:00 ET on a trading day is past that day's close,
        // so the exit is 15:30 the same day. An event at 08:30, if the session opens after 08:00,
        // anchors on the previous session's close and is due at 15:30 the day before.
        return anchor - lead;
    }

    // The session's own early close when this is one, else the exchange's 16:00 ET.
    private static DateTimeOffset ExitClose(DateOnly tradingDay, IExchangeCalendar calendar)
    {
        var close = calendar.SessionClose(tradingDay);
        var standard = calendar.MarketTimeOfDay(tradingDay, EventExitClose);
        // The earlier of the real close and 16:00 ET. A session closing at 13:00 anchors at 13:00,
        // and one listed as closing later still anchors at 16:00.
        return close < standard ? close : standard;
    }

    private static string JoinKinds(IReadOnlyList<EconomicEventKind> kinds)
    {
        var names = kinds.Select(EconomicEventKindNames.Display).ToList();
        // Three kinds join as "A, B and C", and one stands alone. This is only called with at
        // least one kind, since names[^1] fails on an empty list.
        return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
    }

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Resolves each leg side against the chain at `expiry`, prices the entry, sizes the group and
    // submits one combination order.
    private bool TryEnterGroup(IOptionContext ctx, LegGroup group, DateOnly expiry)
    {
        // Resolve each leg side to its quotes; any side that cannot be resolved skips the group.
        var picks = new List<QuotedSide>();
        foreach (var side in group.Sides())
            if (PickSide(ctx, side, expiry) is { } pick)
                picks.Add(pick);
            else
                return false;   // some leg not selectable; skip the group this time

        // The entry limit must be priceable at this chain before anything is submitted.
        var (perContract, entryPriced) = PriceEntry(group.EntryLimit, picks);
        if (!entryPriced)
            return false;

        // The first side's short sets the multiplier used for sizing.
        WeightedQuote corePick = picks[0].Short;
        var contractMultiplier = corePick.Quote.Contract.Multiplier;

        // Contracts: sized by the group's sizing rule; no size means no entry.
        var contractsPerOrder = GenericSelection.SizeContracts(group.Sizing, picks, perContract, ctx.Equity, contractMultiplier);
        if (contractsPerOrder is null) return false;

        var builder = new SpreadBuilder();
        foreach (var pick in picks)
        {
            // Each leg at its quantity per lot, scaled by the same lot count so the spread stays balanced.
            builder.Sell((pick.Short.Quote.Contract), (int)(pick.Short.Quantity * contractsPerOrder)!);
            foreach (var wing in pick.Longs)
                builder.Buy(wing.Quote.Contract, (int)(wing.Quantity * contractsPerOrder)!);
        }

        // Credit combinations ask for a minimum credit; a debit combination has a debit to pay
        // instead. perContract carries its sign, so pick the matching order flavor.
        var total = perContract * contractsPerOrder!.Value;
        // total is perContract times lots, with its sign kept. A 1.20 credit on 3 lots asks for
        // 3.60 per order, while -0.80 on 3 lots becomes a 2.40 debit. A zero total goes out as a
        // credit.
        var ticket = ctx.Submit((total >= 0 ? builder.ForCreditPerOrder(total) : builder.ForDebitPerOrder(-total)).Day());
        // A rejected entry leaves nothing recorded.
        if (ticket.Status == OrderStatus.Rejected)
            return false;

        // Credit is kept per contract and Contracts as the lot count, and stops and closes
        // multiply back by Contracts. A ticket that is not rejected is recorded before it fills,
        // and it stays unconfirmed until the account shows its short legs.
        _open.Add(new GroupPosition(group, picks.Select(Held).ToList(), perContract, expiry, (int)contractsPerOrder));
        return true;
    }

    // The combination's running legs as the stop needs them, recorded at entry: the short followed by its
    // wings. Net and stop are read from these, never from the configuration.
    private static HeldSide Held(QuotedSide pick) =>
        new(new WeightedLeg(pick.Short.Quote.Contract, pick.Short.Quantity),
            pick.Longs.Select(l => new WeightedLeg(l.Quote.Contract, l.Quantity)).ToList());

    // Resolves one leg side on the chain at `expiry`.
    private QuotedSide? PickSide(IOptionContext ctx, LegSide side, DateOnly expiry)
    {
        // First throws if the side has no sell leg.
        var sell = side.Legs.First(IsSell);   // validated: exactly one, it carries the side's select rule
        var right = ParseRight(side.Right);

        // Premium-target spread: let the premium selection choose the vertical. Otherwise resolve the
        // listed legs.
        if (sell.Select is PremiumSpreadSelect ps)
            return PickPremiumSpread(ctx, sell, right, expiry, ps);

        return PickListedLegs(ctx, side, sell, right, expiry);
    }

    private QuotedSide? PickPremiumSpread(IOptionContext ctx, Leg sellLeg, Right right, DateOnly expiry, PremiumSpreadSelect ps)
    {
        var choice = PremiumSpreadSelection.Choose(
            ctx.Chain.Expiry(expiry).Where(q => q.Right == right),
            ctx.Underlying,
            ps);
        // Both the sold and the bought contract are checked against held nets.
        if (choice is null || AlreadyShort(choice.Short.Contract) || WouldNetAgainstHeld(ctx, choice.Short.Contract, true) || WouldNetAgainstHeld(ctx, choice.Long.Contract, false))
            return null;   // no contract to sell, or this contract is already held against the order
        return new QuotedSide(
            new WeightedQuote(choice.Short, sellLeg.Quantity),
            [new WeightedQuote(choice.Long, sellLeg.Quantity)]);   // the vertical protects contract by contract
    }

    // A group listing its own contracts anchors on the sold contract, then resolves every buy as a wing
    // priced off its strike. Fails (skips the group) if any leg cannot be resolved.
    private QuotedSide? PickListedLegs(IOptionContext ctx, LegSide side, Leg sellLeg, Right right, DateOnly expiry)
    {
        var core = GenericSelection.Resolve(ctx.Chain, ctx.Underlying, expiry, right, sellLeg.Select, null);
        if (core is null || AlreadyShort(core.Contract) || WouldNetAgainstHeld(ctx, core.Contract, true))
            return null;
        var wings = new List<WeightedQuote>();
        foreach (var buy in side.Legs.Where(l => !IsSell(l)))
        {
            // Each wing's select rule is resolved against the sold strike.
            var wing = GenericSelection.Resolve(ctx.Chain, ctx.Underlying, expiry, ParseRight(buy.Right), buy.Select, core.Strike);
            if (wing is null)
                return null;
            if (WouldNetAgainstHeld(ctx, wing.Contract, false))
                return null;
            wings.Add(new WeightedQuote(wing, buy.Quantity));
        }
        return new QuotedSide(new WeightedQuote(core, sellLeg.Quantity), wings);
    }

    // Whether a running combination already holds this contract short: stacking another onto it would
    // double the risk this contract sets.
    private bool AlreadyShort(OptionContract contract) =>
        Holding().Any(p => p.Sides.Any(s => s.Short.Contract == contract));

    // The combinations still running, open or closing: both may still own their legs, so both count
    // against a new order.
    private IEnumerable<GroupPosition> Holding() => _open.Where(p => p.Open).Concat(_closing);

    // The net of this strategy's running legs on the contract: + is net bought, - is net sold, signed as
    // a position is.
    private int HeldNet(OptionContract contract)
    {
        var net = 0;
        foreach (var p in Holding())
            foreach (var s in p.Sides)
            {
                if (s.Short.Contract == contract)
                    net -= s.Short.Quantity * p.Contracts;
                foreach (var l in s.Longs)
                    if (l.Contract == contract)
                        net += l.Quantity * p.Contracts;
            }
        return net;
    }

    // Declines an order that would run against a held net position on any leg — buying into a net-short
    // contract, or selling into a net-long one.
    private bool WouldNetAgainstHeld(IOptionContext ctx, OptionContract contract, bool selling)
    {
        var net = HeldNet(contract);
        // A zero net never blocks. Held net -2 blocks buying the contract but not selling more,
        // and held net +2 blocks selling it but not buying.
        if (selling ? net <= 0 : net >= 0)
            return false;

        ctx.Log.Info($"Entry skipped: {contract.Right} {contract.Strike:0.##} ({contract.Symbol}) is already " +
            $"held net {net}, so {(selling ? "selling" : "buying")} it here would net that position " +
            $"away rather than open beside it.");
        return true;
    }

    // The limit's terms, and whether one is profitable to take at all. A formula that cannot be computed
    // at this chain is unpriced; a priced one that fails its own bound is declined the same way.
    private static (decimal PerContract, bool Priced) PriceEntry(EntryLimit limit, IReadOnlyList<QuotedSide> sides)
    {
        switch (limit)
        {
            case FixedCreditLimit fixedCredit:
                return (fixedCredit.Credit, true);
            case NaturalCreditLimit naturalCredit:
                // A natural credit that cannot be computed, or falls below MinCredit, leaves the
                // group unpriced.
                if (GenericSelection.NaturalCredit(sides) is not { } credit || credit < naturalCredit.MinCredit)
                    return (0m, false);
                return (credit, true);
            case FixedDebitLimit fixedDebit:
                // Negated so a debit carries the same sign convention as Credit.
                return (-fixedDebit.Debit, true);
            case NaturalDebitLimit naturalDebit:
                // quoted is the signed natural credit, negative for a debit. Against a MaxDebit of
                // 1.00, -1.50 is declined, while -0.70 is priced at -0.70.
                if (GenericSelection.NaturalCredit(sides) is not { } quoted || -quoted > naturalDebit.MaxDebit)
                    return (0m, false);
                return (quoted, true);
            default:
                return (0m, false);   // validated configs cannot reach here; declining is the safe outcome
        }
    }

    public override void OnData(IOptionContext ctx)
    {
        RevisitClosing(ctx);
        RevisitRetired(ctx);

        // This runs before the resting-order check, so every evaluator sees every bar even while
        // decisions wait.
        UpdateConditions(ctx);
        // Stops are excluded by id, so only a resting entry or close holds decisions back. Closing
        // and retired positions are still revisited and conditions still updated while it rests.
        if (HasNonStopOrderResting(ctx))
            return;   // no decisions while an order is resting
        ReconcileClosed(ctx);

        // Signal-driven entries run before exits: a new open position is then managed against the
        // chain's current state this same tick.
        if (_config.Entry is SignalEntry signal)
            TrySignalEntries(ctx, signal);

        foreach (var p in _open)
        {
            // An unconfirmed position gets no anchor, stop or exit until the account holds its
            // short legs.
            if (!p.Open || !p.Confirmed) continue;

            AnchorIfNeeded(ctx, p);
            PlaceStopIfNeeded(ctx, p);

            if (TimeExitDue(ctx, p) || EventExitDue(ctx, p))
            {
                if (Close(ctx, p))
                    return;   // close ticket resting: no further decisions this tick
            }

            if (ProfitTargetDue(ctx, p))
                if (Close(ctx, p))
                    return;
        }
    }

    // Within the signal's window, enter the groups whose gate has just turned true, bounded by each
    // group's per-day count and cooldown.
    private void TrySignalEntries(IOptionContext ctx, SignalEntry signal)
    {
        // Both window ends are inclusive, and a window whose times do not parse as hh:mm never
        // opens.
        if (!InWindow(ctx.Now.TimeOfDay, signal.Window))
            return;

        var today = DateOnly.FromDateTime(ctx.Now.DateTime);
        DateOnly? expiry = GenericSelection.NearestInBandExpiry(ctx.Chain, today, _dteMin, _dteMax);
        if (expiry is null)
            return;

        for (var g = 0; g < _config.Groups.Count; g++)
        {
            var gate = _gateFor[g];
            // A group with no gate, because neither it nor the entry declares a condition, never
            // enters on signal. A gate that merely stays true does not enter either; only a fresh
            // edge does.
            if (gate is null || !gate.Edged) continue;   // no fresh edge on this group's gate
            if (_entriesToday[g] >= signal.MaxPerDay) continue;
            if (signal.CooldownMinutes is int cooldown
                && _lastEntryAt[g] is DateTimeOffset last
                && (ctx.Now - last).TotalMinutes < cooldown)
                continue;   // still cooling down from this group's last entry
            if (!EventGateOpen(g, ctx))
                continue;   // the event calendar bars this entry

            if (TryEnterGroup(ctx, _config.Groups[g], expiry.Value))
            {
                // The count grows only when the order was submitted and not rejected. Scheduled
                // entries never touch these counters.
                _entriesToday[g]++;
                _lastEntryAt[g] = ctx.Now;
            }
        }
    }

    private static bool InWindow(TimeSpan now, EntryWindow window) =>
        TimeSpan.TryParseExact(window.FromEt, HourMinuteFormat, CultureInfo.InvariantCulture, out var from)
        && TimeSpan.TryParseExact(window.ToEt, HourMinuteFormat, CultureInfo.InvariantCulture, out var to)
        && now >= from && now <= to;

    // Logs newly hot indicators and updates every gate's evaluator.
    private void UpdateConditions(IOptionContext ctx)
    {
        _bank.LogNewlyHot(ctx.Log);
        foreach (var evaluator in _evaluators)
            evaluator.Update(_bank, ctx.Underlying);
    }

    // A group runs when its own gate is true: its own condition if it has one, else the entry's.
    private bool GateOpen(int groupIndex, IOptionContext ctx) =>
        _gateFor[groupIndex]?.PeekLevel(_bank, ctx.Underlying) ?? true;

    public override void OnFill(IOptionContext ctx, Fill fill)
    {
        // Revisit closing positions and retired stops first, so a fill can confirm a close at once.
        RevisitClosing(ctx);
        RevisitRetired(ctx);

        // A resting non-stop order first; the fill's group is evaluated on the next data event.
        if (HasNonStopOrderResting(ctx))
            return;

        ReconcileClosed(ctx);
    }

    // A combination whose close order is resting is confirmed closed once the close filled or a short
    // leg is gone, managed again if the close ended cancelled, rejected or expired with its legs still
    // running, and otherwise left pending for the next visit.
    private void RevisitClosing(IOptionContext ctx)
    {
        if (_closing.Count == 0)
            return;

        var revisited = new List<GroupPosition>();

        foreach (var p in _closing)
        {
            // Every entry here came through Close, which always sets CloseTicket.
            var status = p.CloseTicket!.Status;
            // Any short leg gone counts as closed, even if the close ticket has not reported a
            // fill.
            if (status is OrderStatus.Filled || !p.Sides.All(s => HasLeg(ctx, s.Short.Contract)))
            {
                revisited.Add(p);
                RetireStop(p);
                continue;
            }

            // A close that ended without filling while legs still run is abandoned, so the position
            // stays open with its exits intact.
            if (status is OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Expired)
            {
                revisited.Add(p);
                // Close already sent a cancel for its stop. Once that cancel is final, the dead
                // stop is forgotten and PlaceStopIfNeeded arms a fresh one.
                p.Open = true;
                p.CloseTicket = null;
                // Positions with Open false are dropped from _open by ReconcileClosed, so this one
                // may need adding back. Matching by reference keeps one entry per position.
                if (!_open.Any(o => ReferenceEquals(o, p)))
                    _open.Add(p);
                ctx.Log.Info($"The close of {Describe(p)} did not happen ({status}); managing the position again.");
            }
        }

        // Positions are matched by reference, not by record value equality.
        _closing.RemoveAll(p => revisited.Any(r => ReferenceEquals(r, p)));
    }

    // Each visit drops retired stops that no longer work, and cancels again those whose last cancel the
    // broker refused.
    private void RevisitRetired(IOptionContext ctx)
    {
        if (_retired.Count == 0)
            return;

        // StopWorks is false for a null stop, so every entry kept below carries a Stop.
        _retired.RemoveAll(p => !StopWorks(p));

        foreach (var p in _retired)
            if (_stopCancelRefused.Contains(p.Stop!.OrderId))
            {
                CancelStop(ctx, p);
                ctx.Log.Info($"Cancelling the stop of {Describe(p)} again; the last cancel was refused.");
            }
    }

    // A stop stops working only when it no longer can: it filled, or was cancelled, rejected or expired.
    // A pending stop has no broker answer yet and is revisited until one arrives. A position with no
    // stop is nothing to retire.
    private void RetireStop(GroupPosition p)
    {
        if (StopWorks(p))
            _retired.Add(p);
    }

    /// <summary>
    /// A null stop, or one without a status, does not work; a pending or otherwise live stop does.
    /// </summary>
    private static bool StopWorks(GroupPosition p) => p.Stop?.Status is { } status
        && status is not (OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Expired or OrderStatus.Filled);

    // A position whose short legs are all held is confirmed; one missing any of them is closed.
    private void ReconcileClosed(IOptionContext ctx)
    {
        foreach (var p in _open)
        {
            if (!p.Open) continue;

            if (p.Sides.All(s => HasLeg(ctx, s.Short.Contract)))
            {
                p.Confirmed = true;
                continue;
            }

            p.Open = false;
            // The cancel is sent before the retire check, so a stop still live stays in _retired
            // until its cancel is final.
            CancelStop(ctx, p);
            RetireStop(p);
        }

        // Positions are removed after the loop, since changing a List while enumerating it throws.
        _open.RemoveAll(p => !p.Open);
    }

    // Cancels a position's stop if one is still living. A stop already cancelled, rejected or expired is
    // forgotten and left untouched: that answer is final.
    private void CancelStop(IOptionContext ctx, GroupPosition p)
    {
        ForgetDeadStop(p);

        if (p.Stop is not OrderTicket stop)
            return;

        // If this cancel is refused too, OnActionRefused re-adds the id and RevisitRetired cancels
        // again.
        _stopCancelRefused.Remove(stop.OrderId);   // a cancel begins a fresh standing; refusals re-add it
        ctx.Cancel(stop);
    }

    // Drops the record of a stop that can no longer be cancelled: cancelled, rejected or expired.
    private static void ForgetDeadStop(GroupPosition p)
    {
        if (p.Stop?.Status is OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Expired)
            p.Stop = null;
    }

    // The full combination to close, scaled by the lot count.
    private static SpreadBuilder CloseCombo(GroupPosition p)
    {
        var combo = new SpreadBuilder();
        foreach (var s in p.Sides)
        {
            combo.Buy(s.Short.Contract, s.Short.Quantity * p.Contracts);
            foreach (var l in s.Longs)
                combo.Sell(l.Contract, l.Quantity * p.Contracts);
        }
        return combo;
    }

    // Anchors the entry's close mark once, from the first chain that can price it.
    // Held for the position's life: a recomputed mark on a stale chain must not move the stop.
    private static void AnchorIfNeeded(IOptionContext ctx, GroupPosition p)
    {
        // Once set, the mark is never recomputed.
        if (p.EntryMark is not null)
            return;
        if (GenericSelection.CloseMark(ctx.Chain, p.Sides) is decimal mark)
            p.EntryMark = mark;
    }

    // Arms the combination's own stop, triggered at a multiple of the entry credit measured from the
    // anchored entry mark.
    private void PlaceStopIfNeeded(IOptionContext ctx, GroupPosition p)
    {
        ForgetDeadStop(p);   // a dead stop must not be mistaken for still guarding

        if (p.Spec.StopLoss is not CreditStop c)
            return;     // only the credit stop is supported
        if (p.Stop is not null)
            return;     // armed already
        if (p.EntryMark is not decimal entryMark)
            return;    // nothing anchored: there is no mark to arm from

        var triggerAt = GenericSelection.StopTriggerMark(entryMark, p.Credit, c.Multiple);

        // The standing exit is a market stop, good till cancelled; gap risk applies.
        var ticket = ctx.Submit(CloseCombo(p).StopAtPerOrder(triggerAt * p.Contracts).Gtc());
        // Nothing is recorded on rejection, so the next tick submits the stop again.
        if (ticket.Status == OrderStatus.Rejected)
            return;     // the position holds without its loss exit
        // Recorded so HasNonStopOrderResting does not take the stop for a resting entry or close.
        _stopOrderIds.Add(ticket.OrderId);
        p.Stop = ticket;
    }

    // Time exit at a set Eastern time, or at a set Eastern time once the position is that many calendar
    // days or fewer from expiry.
    private static bool TimeExitDue(IOptionContext ctx, GroupPosition p) => p.Spec.TimeExit switch
    {
        CloseAtTime at => AtOrPast(ctx, at.Et),
        CloseAtDte dte =>
            p.Expiry.DayNumber - DateOnly.FromDateTime(ctx.Now.DateTime).DayNumber <= dte.Dte
            && AtOrPast(ctx, dte.Et),
        _ => false,
    };

    /// <summary>
    /// A time that does not parse is never due. The comparison uses ctx.Now's clock time in its own
    /// offset.
    /// </summary>
    private static bool AtOrPast(IOptionContext ctx, string et) =>
        TimeSpan.TryParseExact(et, HourMinuteFormat, CultureInfo.InvariantCulture, out var t)
        && ctx.Now.TimeOfDay >= t;

    // Fraction of credit captured, against the close mark computed from the chain; a position whose close
    // mark cannot be computed waits.
    private static bool ProfitTargetDue(IOptionContext ctx, GroupPosition p)
    {
        if (p.Spec.ProfitTarget is not FractionTarget target)
            return false;   // only the fraction target is supported
        if (p.EntryMark is not decimal entryMark)
            return false;   // nothing anchored: there is no mark to measure from

        return GenericSelection.CloseMark(ctx.Chain, p.Sides) is { } quoted
            && GenericSelection.ProfitTargetHit(quoted, entryMark, p.Credit, target.Value);
    }

    // Closes the whole combination at the chain's closing debit, made marketable. The standing stop is
    // cancelled first, and the position is revisited (RevisitClosing) until the close is confirmed or
    // abandoned.
    // Mutates its own position; an exit order may still be declined, and the position is the broker's.
    private bool Close(IOptionContext ctx, GroupPosition p)
    {
        // Returning false lets OnData go on to check the profit target this tick.
        if (GenericSelection.CloseDebit(ctx.Chain, p.Sides) is not decimal debit)
            return false;     // a leg unpriced this cadence; retry next bar

        CancelStop(ctx, p);
        p.CloseTicket = ctx.Submit(MarketableCloser.AsMarketableClose(
            CloseCombo(p).ForDebitPerOrder(debit * p.Contracts).Day()));
        // Setting Open to false removes the position from the exit loop, while _closing keeps it
        // counted in Holding.
        p.Open = false;
        _closing.Add(p);
        return true;
    }

    // The legs a position names, for diagnostics: "name (SPY240816P00533000, SPY240816P00498000)".
    private static string Describe(GroupPosition p)
    {
        var legs = string.Join(", ", p.Sides.SelectMany(s => new[] { s.Short }.Concat(s.Longs)).Select(l => l.Contract.Symbol));
        return p.Spec.Name is { } name ? $"{name} ({legs})" : legs;
    }

    private bool HasNonStopOrderResting(IOptionContext ctx) =>
        ctx.OpenOrders.Any(t => !_stopOrderIds.Contains(t.OrderId));

    private static bool HasLeg(IOptionContext ctx, OptionContract leg) =>
        ctx.Portfolio.Positions.TryGetValue(leg, out IPosition? position) && position.IsOpen;

    private static bool IsSell(Leg l) => string.Equals(l.Side, "sell", StringComparison.OrdinalIgnoreCase);

    private static Right ParseRight(string r) =>
        string.Equals(r, "call", StringComparison.OrdinalIgnoreCase) ? Right.Call : Right.Put;
}
