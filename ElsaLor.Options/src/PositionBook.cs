using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

namespace ElsaLor.Options;

/// <summary>
/// The fills and the cancels behind every position's state. Held by the
/// context; the position's own <c>Close</c>/<c>CloseWith</c>/<c>Change</c>
/// records an order here and lets this class move the legs when the fill lands.
/// </summary>
internal sealed class PositionBook
{
    private enum Purpose { Entry, Exit, Change, Close }

    // The position of every order it placed, and what it placed it for.
    private sealed record OrderOf(
        OptionPosition Position,
        Purpose Purpose,
        string? Reason,
        Order? Order,
        OptionContract[]? Legs = null);

    // A command to close, across ticks: the legs asked for so far, and whether
    // a whole-position Close was asked (every leg, as it then is).
    private sealed class CloseRequest
    {
        public List<(string Reason, HashSet<OptionContract> Legs)> Parts { get; } = [];

        public string? AllReason { get; set; }
        public bool Tried { get; set; }

        public bool Covers(OptionContract contract) =>
            AllReason is not null || Parts.Any(p => p.Legs.Contains(contract));
    }

    private readonly OptionStrategyContext _ctx;
    private readonly MarketableCloser _closer;
    private int _opened;

    private readonly List<OptionPosition> _all = [];
    private readonly Dictionary<Guid, OrderOf> _orders = [];
    private readonly HashSet<string> _warned = [];

    private readonly Dictionary<OptionPosition, CloseRequest> _closing = [];
    private readonly HashSet<Guid> _cancelRefused = [];  // ids the broker refused to cancel

    public PositionBook(OptionStrategyContext ctx, MarketableCloser closer)
    {
        _ctx = ctx;
        _closer = closer;
    }

    public IReadOnlyList<OptionPosition> LivePositions() =>
        _all.Where(p => p.State is not (PositionState.Closed or PositionState.Failed)).ToArray();

    public OptionPosition? Of(Guid orderId) => _orders.GetValueOrDefault(orderId)?.Position;

    public OptionPosition Open(Order order, string? tag)
    {
        _opened++;
        var position = new OptionPosition(this, tag ?? $"#{_opened}");
        _all.Add(position);

        var refusal = RefusalOf(order, position);
        if (refusal is not null)
        {
            position.State = PositionState.Failed;
            Warn(position, nameof(OptionStrategyContext.Open), refusal);
            return position;
        }

        var ticket = _ctx.SubmitForPosition(order);
        if (ticket.Status == OrderStatus.Rejected)
        {
            position.State = PositionState.Failed;
            _ctx.Log.Info($"position {position.Tag} entry Rejected with nothing filled");
            return position;
        }

        Track(position, ticket, order, Purpose.Entry, "entry");
        return position;
    }

    public bool Close(OptionPosition position, string reason, OptionContract[]? legs)
    {
        if (position.State is PositionState.Closing or PositionState.Closed
            or PositionState.Failed)
        {
            return false;
        }

        // A close of chosen legs leaves the state Open and adds a part; only a whole close moves
        // the position to Closing.
        if (legs is not null)
        {
            var refusal = LegsRefusal(position, legs);
            if (refusal is not null)
            {
                Warn(position, nameof(OptionPosition.Close), refusal);
                return false;
            }

            RequestOf(position).Parts.Add((reason, legs.ToHashSet()));
        }
        else
        {
            position.State = PositionState.Closing;
            position.ExitReason = reason;
            RequestOf(position).AllReason = reason;
        }

        // A working order of the position would race the close for the same
        // contracts, or build a position the close has walked off: cancel it.
        bool cancelled = false;
        // Copied to a list because cancelling can change WorkingTickets while the loop runs.
        foreach (var ticket in position.WorkingTickets.ToList())
        {
            // The position's own close orders stay working.
            if (_orders[ticket.OrderId].Purpose == Purpose.Close)
            {
                continue;
            }

            _ctx.Cancel(ticket);
            cancelled = true;
        }

        if (cancelled)
        {
            _ctx.Log.Info($"position {position.Tag}: cancelled its working order to close");
        }

        // Called with fromCall true, so a long that would leave another position's short uncovered
        // waits for the next slice instead of selling now.
        SendClose(position, fromCall: true);
        return true;
    }

    /// <summary>The legs a close is asked on must be held by the position.</summary>
    private static string? LegsRefusal(OptionPosition position, OptionContract[] legs)
    {
        foreach (var leg in legs)
        {
            if (leg is null)
            {
                return "a leg given is null.";
            }

            if (!position.Holds(leg))
            {
                return $"the position holds no {Name(leg)}.";
            }
        }

        return null;
    }

    private CloseRequest RequestOf(OptionPosition position)
    {
        if (!_closing.TryGetValue(position, out var request))
        {
            _closing[position] = request = new CloseRequest();
        }

        return request;
    }

    /// <summary>Puts every live position that holds legs in the closing state.</summary>
    public void MarkAllClosing(string caller)
    {
        // Positions with no legs yet, such as an entry still working, keep their state; their
        // close request is dropped so the clock closes nothing for them.
        foreach (var position in LivePositions().Where(p => p.Legs.Count > 0))
        {
            position.State = PositionState.Closing;
            position.ExitReason ??= caller;
            // The request is dropped so this class's clock sends no close orders for these
            // positions.
            _closing.Remove(position);
        }
    }

    public bool CloseWith(OptionPosition position, Order order, string reason)
    {
        ArgumentNullException.ThrowIfNull(order);
        var refusal = Unavailable(position) ?? ExitRefusal(position, order);
        if (refusal is not null)
        {
            Warn(position, nameof(OptionPosition.CloseWith), refusal);
            return false;
        }

        return Send(position, order, Purpose.Exit, reason);
    }

    public bool Change(OptionPosition position, Order order, string reason)
    {
        ArgumentNullException.ThrowIfNull(order);
        var refusal = Unavailable(position) ?? FlipRefusal(position, order)
            ?? RefusalOf(order, position);
        if (refusal is not null)
        {
            Warn(position, nameof(OptionPosition.Change), refusal);
            return false;
        }

        return Send(position, order, Purpose.Change, reason);
    }

    public void Cancel(OptionPosition position)
    {
        foreach (var ticket in position.WorkingTickets.ToList())
        {
            // A cancelled close is a command, not a market move.
            if (_orders[ticket.OrderId].Purpose == Purpose.Close)
            {
                continue;
            }

            _ctx.Cancel(ticket);
        }
    }

    // ------------------------------------------------------------------ fills

    public void OnFill(Fill fill)
    {
        if (fill.Adjustment is { } adjustment)
        {
            Restrike(adjustment);
            return;
        }

        if (_orders.TryGetValue(fill.OrderId, out var of))
        {
            ApplyOwn(of, fill);
            return;
        }

        Share(fill);
    }

    private void Restrike(ContractAdjustment adjustment)
    {
        // Only an adjustment between two option contracts moves legs; any other kind is ignored.
        if (adjustment.From is not OptionContract from || adjustment.To is not OptionContract to)
        {
            return;
        }

        foreach (var position in LivePositions())
        {
            position.Restrike(from, to);
        }

        // The saved worklist follows the contract it was decided for.
        foreach (var request in _closing.Values)
        {
            foreach (var part in request.Parts)
            {
                // Each part's set swaps the old contract for the new one so the request still
                // covers the leg after the change.
                if (part.Legs.Remove(from))
                {
                    part.Legs.Add(to);
                }
            }
        }
    }

    /// <summary>
    /// A fill of an order this class did not place on a contract the positions
    /// hold: move the amounts out of the positions that hold the other side.
    /// </summary>
    private void Share(Fill fill)
    {
        var reason = ReasonFor(fill);
        var touched = new List<(OptionPosition Position, OptionContract Contract)>();

        foreach (var leg in fill.Legs)
        {
            if (leg.Instrument is not OptionContract contract)
            {
                continue;
            }

            ShareLeg(leg, contract, touched);
        }

        foreach (var group in touched.GroupBy(t => t.Position))
        {
            var position = group.Key;
            if (position.Legs.Count == 0)
            {
                Retire(position, reason, fill.Time);
            }
            else
            {
                _ctx.Log.Info($"exit: {reason} (position {position.Tag}: " +
                    $"{string.Join(", ", group.Select(t => Name(t.Contract)))})");
            }
        }
    }

    private void ShareLeg(LegFill leg, OptionContract contract,
        List<(OptionPosition Position, OptionContract Contract)> touched)
    {
        // The fill's signed amount is spread over the live positions in list order until it is
        // used up; anything still left holds no position's leg.
        var remaining = leg.SignedQuantity;
        foreach (var position in LivePositions())
        {
            if (remaining == 0)
            {
                break;
            }

            var held = position.Leg(contract)?.Quantity ?? 0;
            // A position on the same side as the fill, or holding none, has nothing this fill can
            // take out of it.
            if (held == 0 || Math.Sign(held) == Math.Sign(remaining))
            {
                continue;
            }

            // Moves at most what this position holds and only the amount left: held +3, a fill of
            // -5 moves -3 and leaves -2 for the next position holding a long.
            var moved = Math.Sign(remaining) * Math.Min(Math.Abs(remaining), Math.Abs(held));
            position.ApplyLeg(contract, moved, leg.Price);
            position.AddNet(moved * leg.Price);
            remaining -= moved;
            touched.Add((position, contract));
        }
    }

    /// <summary>
    /// What one of those fills did, in the summary: the position's own close,
    /// the caller's fill on its contract, assignment, or expiry.
    /// </summary>
    private string ReasonFor(Fill fill)
    {
        if (_ctx.CloseCallerOf(fill.OrderId) is { } caller)
        {
            return caller;
        }

        if (_ctx.IsRawOrder(fill.OrderId))
        {
            return "closed by an order outside the position";
        }

        // A fill whose legs hold no option takes today as its expiry.
        var today = DateOnly.FromDateTime(_ctx.Now.DateTime);
        var expiry = fill.Legs.Select(l => l.Instrument).OfType<OptionContract>()
            .Select(c => c.Expiry).DefaultIfEmpty(today).Min();

        // An expiry on or before the last one settled by today is read as expiry; any later one as
        // assignment.
        return expiry <= _ctx.Calendar.LastExpirySettledBy(today) ? "expired" : "assigned";
    }

    public void OnStatus(OrderStatusUpdate update)
    {
        if (!_orders.TryGetValue(update.OrderId, out var of))
        {
            return;
        }

        if (update.Status is not (OrderStatus.Filled or OrderStatus.Cancelled
            or OrderStatus.Rejected or OrderStatus.Expired))
        {
            return;
        }

        var position = of.Position;
        // A fill arriving before its Filled status has already removed the ticket in ApplyOwn; the
        // other terminal states remove it here.
        if (update.Status != OrderStatus.Filled)
        {
            position.WorkingTickets.RemoveAll(t => t.OrderId == update.OrderId);
        }

        // The entry is dead with nothing done, and there is nothing else
        // working: the stump is an empty shell to clear away.
        if (of.Purpose == Purpose.Entry && update.Status != OrderStatus.Filled
            && position.State is PositionState.Opening or PositionState.Closing
            && position.Legs.Count == 0)
        {
            position.State = PositionState.Failed;
            _closing.Remove(position);
            _ctx.Log.Info($"position {position.Tag} entry {update.Status} with nothing " +
                "filled");
        }
    }

    internal void OnCancelRefused(Guid orderId)
    {
        if (_orders.ContainsKey(orderId))
        {
            _cancelRefused.Add(orderId);
        }
    }

    // -------------------------------------------------------------- the clock

    public void OnSlice()
    {
        // Cancels the broker refused are retried before the closes run, because SendClose does
        // nothing while a non-close order of the position still works.
        CancelAgain();

        // The shorts go first: closing a long before its cover is working
        // could open a naked option in the account.
        foreach (var position in _closing.Keys.ToList().OrderByDescending(
            p => p.Legs.Any(l => l.Quantity < 0)))
        {
            SendClose(position, fromCall: false);
        }
    }

    private void CancelAgain()
    {
        if (_cancelRefused.Count == 0)
        {
            return;
        }

        foreach (var id in _cancelRefused.ToList())
        {
            _cancelRefused.Remove(id);
            var of = _orders[id];
            var position = of.Position;
            // A refused cancel matters only while the position has a close waiting; otherwise the
            // order is left to run.
            if (!_closing.ContainsKey(position))
            {
                continue;
            }

            var ticket = position.WorkingTickets.FirstOrDefault(t => t.OrderId == id);
            if (ticket is not null)
            {
                _ctx.Cancel(ticket);
                _ctx.Log.Info($"position {position.Tag}: cancelled its working order " +
                    "again to close; the last cancel was refused");
            }
        }
    }

    private void SendClose(OptionPosition position, bool fromCall)
    {
        // A working entry, exit or change order still owns the position's contracts; the close
        // waits for it to fill or die and is tried again on the next slice.
        if (!_closing.TryGetValue(position, out var request) || position.WorkingTickets.Any(
            t => _orders[t.OrderId].Purpose != Purpose.Close))
        {
            return;
        }

        // Parts whose legs the position no longer holds are spent.
        request.Parts.RemoveAll(p => !p.Legs.Any(position.Holds));

        var closing = position.Legs.Where(l => request.Covers(l.Contract)).ToList();
        if (closing.Count == 0)
        {
            _closing.Remove(position);
            return;
        }

        // The legs another close order works are that order's job: its own
        // failure, or cancel, puts them back here.
        var ownClosing = position.WorkingTickets
            .Select(t => _orders[t.OrderId]).Where(o => o.Purpose == Purpose.Close)
            .SelectMany(o => o.Legs!).ToHashSet();

        bool Busy(OptionContract c) => ownClosing.Contains(c) || _ctx.IsBeingClosedWhole(c);

        var worklist = closing.Where(l => !Busy(l.Contract))
            .Select(l => (l.Contract, l.Quantity)).ToList();

        // Only the first attempt of a request asks the closer to warn, so a close retried every
        // slice does not repeat its warnings.
        var warn = !request.Tried;
        request.Tried = true;

        // Tried is set even when every leg is busy, so the warning is spent on this attempt too.
        if (worklist.Count == 0)
        {
            return;
        }

        // The buys go first: margin is freed before it is taken up.
        var groups = worklist.GroupBy(l => (l.Contract.Root, l.Contract.Expiry)).Select(
            g => g.ToList()).ToList();
        foreach (var group in groups.Where(g => g.Any(l => l.Quantity < 0)))
        {
            SendGroup(position, request, group, warn);
        }

        // The longs go last, and only once every short to close has its close
        // order working: selling a long first could leave a naked short.
        ownClosing = position.WorkingTickets.Select(t => _orders[t.OrderId])
            .Where(o => o.Purpose == Purpose.Close).SelectMany(o => o.Legs!).ToHashSet();

        // A short that still has no close order working, for example because its order was
        // rejected, holds back every long of the position.
        if (closing.Any(l => l.Quantity < 0 && !Busy(l.Contract)))
        {
            return;
        }

        // Only groups made wholly of longs are left here; groups with a short were sent in the
        // first pass.
        foreach (var group in groups.Where(g => g.All(l => l.Quantity > 0)))
        {
            if (WaitsForAShortElsewhere(position, group, fromCall))
            {
                continue;
            }

            SendGroup(position, request, group, warn);
        }
    }

    /// <summary>
    /// Whether selling these longs should wait for a short of another position,
    /// of the same right, that they may cover and that has no close order working.
    /// </summary>
    private bool WaitsForAShortElsewhere(OptionPosition position,
        List<(OptionContract Contract, int)> longs, bool fromCall)
    {
        var rights = longs.Select(l => l.Contract.Right).ToHashSet();
        var mates = LivePositions().Where(q => q != position)
            .SelectMany(q => UncoveredShorts(q).Where(c => rights.Contains(c.Right))
                .Select(c => (q, c)))
            .Where(x => !ClosingOrderCovers(x.q, x.c) && !_ctx.IsBeingClosedWhole(x.c))
            .ToList();

        if (mates.Count == 0)
        {
            return false;
        }

        // The other position's close request covers that short, so its buy will be sent; this long
        // waits for it.
        if (mates.Any(x => _closing.TryGetValue(x.q, out var request) && request.Covers(x.c)))
        {
            return true;  // its stump is driving the buy; the sell follows it
        }

        // On a direct call, wait: the next slice sends the sell, with a warning.
        if (fromCall)
        {
            return true;
        }

        foreach (var (q, c) in mates)
        {
            // The key holds both tags and the contract, so each pair is warned about once in the
            // book's life.
            if (_warned.Add($"{position.Tag}\nleaves\n{q.Tag}\n{c}"))
            {
                _ctx.Log.Warn($"position {position.Tag}: selling its long " +
                    $"{string.Join(", ", longs.Select(l => Name(l.Contract)))} " +
                    $"leaves the short {Name(c)} of position {q.Tag} uncovered. " +
                    "Legs that cover each other belong in one position: add the short to " +
                    "the long's position with Change.");
            }
        }

        return false;
    }

    /// <summary>The short legs whose size has outrun the longs of their own right.</summary>
    private static IEnumerable<OptionContract> UncoveredShorts(OptionPosition position) =>
        position.Legs.GroupBy(l => l.Contract.Right)
            .Where(g => -g.Where(l => l.Quantity < 0).Sum(l => l.Quantity)
                > g.Where(l => l.Quantity > 0).Sum(l => l.Quantity))
            .SelectMany(g => g.Where(l => l.Quantity < 0).Select(l => l.Contract));

    /// <summary>Whether one of the stump's own live orders has that contract's close asked of it.</summary>
    private bool ClosingOrderCovers(OptionPosition position, OptionContract contract) =>
        position.WorkingTickets.Select(t => _orders[t.OrderId]).Any(
            o => o.Purpose == Purpose.Close && o.Legs!.Contains(contract));

    private void SendGroup(OptionPosition position, CloseRequest request,
        List<(OptionContract Contract, int Quantity)> legs, bool warn)
    {
        var who = $"position {position.Tag}";
        var ticket = _closer.CloseAsOneCombo(who, legs, warn);
        if (ticket is not null)
        {
            TrackClose(position, request, ticket, legs.Select(l => l.Contract));
            return;
        }

        // With no combo, a group holding a short sends only its buys; its longs are sent on a
        // later slice, once the second pass finds every short busy.
        var hasBuys = legs.Any(l => l.Quantity < 0);
        foreach (var (contract, quantity) in legs)
        {
            // A long's sell is held back while the group has a short to buy
            // back: the buy goes first, so no short is left naked.
            if (quantity > 0 && hasBuys)
            {
                continue;
            }

            ticket = _closer.CloseSingleLeg(who, contract, quantity, warn);
            if (ticket is not null)
            {
                TrackClose(position, request, ticket, [contract]);
            }
        }
    }

    private void TrackClose(OptionPosition position, CloseRequest request, OrderTicket ticket,
        IEnumerable<OptionContract> legs)
    {
        var contracts = legs.ToArray();
        _ctx.RegisterCloseOrder(ticket, contracts, $"position {position.Tag}");

        // The close is still registered with the context but not tracked here, so its legs are not
        // busy and the next slice sends them again.
        if (ticket.Status == OrderStatus.Rejected)
        {
            return;  // nothing working: the clock tries again
        }

        _orders[ticket.OrderId] = new OrderOf(position, Purpose.Close,
            request.AllReason ?? "close", null, contracts);
        position.WorkingTickets.Add(ticket);
    }

    // -------------------------------------------------------------- read-out

    /// <summary>
    /// The close price of the stump, per unit, from the held quotes' mids, or
    /// <c>null</c> while any of its legs has no usable book.
    /// </summary>
    public decimal? CloseMid(OptionPosition position)
    {
        var legs = position.Legs;
        if (legs.Count == 0 || !_ctx.HasMarket)
        {
            return null;
        }

        decimal price = 0m;
        foreach (var leg in legs)
        {
            var quote = _ctx.Chain.Get(leg.Contract);
            if (quote is not null && !quote.Quote.IsBlownOut && quote.Mid is { } mid)
            {
                // The mids are signed for closing: a long of 2 at a mid of 1.50 adds -3.00, a
                // short of 2 adds +3.00.
                price += -leg.Quantity * mid;
            }
            else
            {
                return null;
            }
        }

        // The total is divided by Units to give a price per unit.
        return price / position.Units;
    }

    // --------------------------------------------------------------- placing

    private bool Send(OptionPosition position, Order order, Purpose purpose, string? reason)
    {
        var ticket = _ctx.SubmitForPosition(order);
        if (ticket.Status == OrderStatus.Rejected)
        {
            return false;
        }

        Track(position, ticket, order, purpose, reason);
        return true;
    }

    private void Track(OptionPosition position, OrderTicket ticket, Order order, Purpose purpose,
        string? reason)
    {
        _orders[ticket.OrderId] = new OrderOf(position, purpose, reason, order);
        position.WorkingTickets.Add(ticket);
    }

    // --------------------------------------------------------------- applying

    private void ApplyOwn(OrderOf of, Fill fill)
    {
        var position = of.Position;
        // The ticket leaves before the legs are booked, so a close waiting on this order can go
        // out on the next slice.
        position.WorkingTickets.RemoveAll(t => t.OrderId == fill.OrderId);

        foreach (var leg in fill.Legs)
        {
            if (leg.Instrument is OptionContract contract)
            {
                position.ApplyLeg(contract, leg.SignedQuantity, leg.Price);
            }
        }

        // Net is added for every purpose, so the running net includes changes and closes as well
        // as the entry.
        position.AddNet(fill.NetPrice);
        var parts = new List<(string, HashSet<OptionContract>)>();
        switch (of.Purpose)
        {
            case Purpose.Entry:
                ApplyEntry(position, fill);
                break;

            case Purpose.Change:
                position.Changes++;
                _ctx.Log.Info($"position {position.Tag} {of.Reason}: {Describe(fill)} for " +
                    $"{fill.NetPricePerUnit:0.00}");
                break;

            case Purpose.Exit:
                if (position.Legs.Count > 0)
                {
                    _ctx.Log.Info($"exit: {of.Reason} (position {position.Tag}: " +
                        $"{Describe(fill)})");
                }
                break;

            case Purpose.Close:
                if (_closing.TryGetValue(position, out var request))
                {
                    parts = FinishParts(position, request);
                }
                break;
        }

        // A position that empties while Open or Closing is retired; a Failed or Opening state is
        // left as it is.
        if (position.Legs.Count == 0 && position.State is PositionState.Open
            or PositionState.Closing)
        {
            // A finished close part gives the reason and logs its own line, so Retire does not log
            // again; otherwise the order's reason is used.
            Retire(position, parts.Count > 0 ? parts[^1].Item1 : of.Reason!, fill.Time,
                parts.Count == 0);
        }
    }

    private void ApplyEntry(OptionPosition position, Fill fill)
    {
        position.BookEntry(fill);
        // A Failed state with an exit reason marks a whole close that was asked before this fill;
        // it now closes every leg just booked.
        if (position.State == PositionState.Failed && position.ExitReason is not null)
        {
            // A close was waiting for this fill; it asks for every leg held then.
            position.State = PositionState.Closing;
            RequestOf(position).AllReason = position.ExitReason;
        }
        else if (position.State is PositionState.Opening or PositionState.Failed)
        {
            position.State = PositionState.Open;
        }

        _ctx.Log.Info($"position {position.Tag} opened: {Describe(fill)} for " +
            $"{position.OpenPrice:0.00}");
    }

    /// <summary>
    /// Logs each part whose every leg is gone and takes it out of the worklist;
    /// the worklist goes once nothing is left to close.
    /// </summary>
    private List<(string, HashSet<OptionContract>)> FinishParts(OptionPosition position,
        CloseRequest request)
    {
        var done = request.Parts.Where(p => !p.Legs.Any(position.Holds)).ToList();
        request.Parts.RemoveAll(done.Contains);
        if (request.AllReason is null && request.Parts.Count == 0)
        {
            _closing.Remove(position);
        }

        foreach (var (reason, legs) in done)
        {
            _ctx.Log.Info($"exit: {reason} (position {position.Tag}: " +
                $"{string.Join(", ", legs.Select(Name))})");
        }

        return done;
    }

    private void Retire(OptionPosition position, string reason, DateTimeOffset at,
        bool log = true)
    {
        _closing.Remove(position);
        position.State = PositionState.Closed;
        position.ExitReason ??= reason;
        position.ClosedAt = at;

        if (log)
        {
            _ctx.Log.Info($"exit: {position.ExitReason} (position {position.Tag})");
        }
    }

    // -------------------------------------------------------------- refusals

    private static string? Unavailable(OptionPosition position)
    {
        if (position.State != PositionState.Open)
        {
            return $"the position is {position.State}, not Open.";
        }

        return position.IsWorking ? "an order of this position is still working: wait " +
            "until it fills or dies, or call Cancel() first." : null;
    }

    /// <summary>An order that only closes: every leg touches one held and crosses zero.</summary>
    private static string? ExitRefusal(OptionPosition position, Order order)
    {
        if (order.Legs.Select(l => l.Instrument).Distinct().Count() != order.Legs.Count)
        {
            return "a contract appears twice in the order.";
        }

        foreach (var leg in order.Legs)
        {
            var held = leg.Instrument is OptionContract c ? position.Leg(c)?.Quantity ?? 0 : 0;
            // Each leg must face the held side and be no larger than it: with +3 held, a sell of 1
            // to 3 passes; a sell of 4, or any buy, is refused.
            if (held == 0 || Math.Sign(held) == Math.Sign(leg.SignedQuantity)
                || Math.Abs(leg.SignedQuantity) > Math.Abs(held))
            {
                return $"{leg.Instrument.Symbol} {leg.Side} {leg.Quantity} does not close part " +
                    $"of what the position holds ({held:+0;-0;0} held).";
            }
        }

        return null;
    }

    private static string? FlipRefusal(OptionPosition position, Order order)
    {
        foreach (var leg in order.Legs)
        {
            var held = leg.Instrument is OptionContract c ? position.Leg(c)?.Quantity ?? 0 : 0;
            // Only a leg that faces the held side and outgrows it is refused: -5 against +3 would
            // leave -2. Adding to a held side, or opening a new contract, passes.
            if (held != 0 && Math.Sign(held) != Math.Sign(leg.SignedQuantity)
                && Math.Abs(leg.SignedQuantity) > Math.Abs(held))
            {
                return $"{leg.Instrument.Symbol} {leg.Side} {leg.Quantity} would turn the " +
                    $"{held:+0;-0} held into the other side.";
            }
        }

        return null;
    }

    /// <summary>
    /// Whether an order the position places through its own method may trade
    /// its contracts: every leg an option, none against the side another
    /// position or the account outside the positions holds.
    /// </summary>
    private string? RefusalOf(Order order, OptionPosition position)
    {
        if (order.Legs.Any(l => l.Instrument is not OptionContract))
        {
            return "every leg must be an option contract.";
        }

        if (order.Legs.Select(l => l.Instrument).Distinct().Count() != order.Legs.Count)
        {
            return "a contract appears twice in the order.";
        }

        var others = LivePositions();

        foreach (var leg in order.Legs)
        {
            var contract = (OptionContract)leg.Instrument;
            var side = Math.Sign(leg.SignedQuantity);

            foreach (var other in others)
            {
                if (other == position)
                {
                    continue;
                }

                var held = other.Leg(contract)?.Quantity ?? 0;
                var pending = PendingQuantity(other, contract);
                // Pending entry and change quantities count too, so two working orders cannot
                // build opposite sides before either fills.
                if (Math.Sign(held) == -side || Math.Sign(held + pending) == -side)
                {
                    return $"{Verb(side)} {Name(contract)} would trade against position " +
                        $"{other.Tag}, which holds the other side. Two positions on opposite " +
                        "sides cancel out in the account.";
                }
            }

            // What the account holds beyond any position: a short someone else
            // sold must not be closed by a position's buy.
            var elsewhere = _ctx.Portfolio.NetQuantity(contract) - others.Sum(
                p => p.Leg(contract)?.Quantity ?? 0);
            if (Math.Sign(elsewhere) == -side)
            {
                return $"{Verb(side)} {Name(contract)} would trade against {elsewhere:+0;-0} " +
                    "held outside your positions.";
            }
        }

        return null;
    }

    /// <summary>The quantity the position's own working orders carry for the contract.</summary>
    private int PendingQuantity(OptionPosition position, OptionContract contract) =>
        position.WorkingTickets.Select(t => _orders[t.OrderId]).Where(
            o => o.Purpose is Purpose.Entry or Purpose.Change)
            .SelectMany(o => o.Order!.Legs).Where(l => l.Instrument.Equals(contract))
            .Sum(l => l.SignedQuantity);

    private void Warn(OptionPosition position, string method, string why)
    {
        // The key joins tag, method and reason, so the same refusal is logged once per position.
        if (_warned.Add($"{position.Tag}\n{method}\n{why}"))
        {
            _ctx.Log.Warn($"position {position.Tag}: {method} refused: {why}");
        }
    }

    private static string Verb(int side) => side > 0 ? "buying" : "selling";

    internal static string Name(OptionContract c) =>
        $"{c.Root} {c.Expiry:yyyy-MM-dd} {c.Strike:0.##}{(c.Right == Right.Put ? "P" : "C")}";

    private static string Describe(Fill fill) => string.Join(", ", fill.Legs.Select(
        l => $"{l.SignedQuantity:+0;-0} {(l.Instrument is OptionContract c ? Name(c) : l.Instrument.Symbol)} @ {l.Price:0.00}"));
}
