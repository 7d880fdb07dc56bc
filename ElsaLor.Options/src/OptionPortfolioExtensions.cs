using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Options;

/// <summary>Option-side lookups off the core's generic <see cref="IPortfolio"/>.</summary>
public static class OptionPortfolioExtensions
{
    /// <summary>
    /// The portfolio's signed net quantity in one option: positive long, negative
    /// short, zero if absent. This only reports; deciding is the caller's job.
    /// </summary>
    public static int NetQuantity(this IPortfolio portfolio, OptionContract contract) =>
        portfolio.Positions.TryGetValue(contract, out var p) ? p.Quantity : 0;

    /// <summary>
    /// True when the trade would run <i>against</i> the current holding in this
    /// contract: selling while net long, or buying while net short. What to do
    /// instead is the caller's call; this only detects the condition.
    /// </summary>
    public static bool WouldNetAway(this IPortfolio portfolio, OptionContract contract, bool selling)
    {
        var net = NetQuantity(portfolio, contract);
        // A flat holding is false either way. Example: net +3 and selling gives true; net -2 and
        // selling gives false.
        return selling ? net > 0 : net < 0;
    }
}

/// <summary>
/// One multi-leg holding — a trade under management, kept by a
/// <see cref="PositionBook"/>. It tracks its legs with their quantities and
/// average prices, its entry price and times, and its working orders; closing,
/// changing and cancelling go through the book.
/// </summary>
public sealed class OptionPosition
{
    private readonly PositionBook _book;
    private readonly List<PositionLeg> _legs = [];
    private decimal _netTotal;
    private int _openUnits;

    internal OptionPosition(PositionBook book, string tag)
    {
        _book = book;
        Tag = tag;
    }

    /// <summary>The tag the position was opened under.</summary>
    public string Tag { get; }

    /// <summary>The position's lifecycle state, set by the book.</summary>
    public PositionState State { get; internal set; }

    /// <summary>The structure's legs — the contracts it holds. Each strike may have
    /// been picked by a
    /// <see cref="OptionChain.ByDelta(Right, double, DateOnly?, bool)">delta-targeted search</see>.</summary>
    public IReadOnlyList<PositionLeg> Legs => _legs.ToArray();

    /// <summary>The leg for an exact contract — its state carries the averages — or <c>null</c>.</summary>
    public PositionLeg? Leg(OptionContract contract) =>
        _legs.FirstOrDefault(l => l.Contract.Equals(contract));

    /// <summary>True when the structure still holds this contract.</summary>
    public bool Holds(OptionContract contract) => Leg(contract) is not null;

    /// <summary>Units currently held — computed from the legs' quantities, 0 once no leg remains.</summary>
    public int Units => _legs.Count == 0 ? 0 : SpreadUnits.Of(_legs.Select(l => l.Quantity));

    /// <summary>Net per unit the entry filled at — zero until it does.</summary>
    public decimal OpenPrice { get; private set; }

    /// <summary>
    /// The net total added to this position, per unit opened at entry. Zero before
    /// the entry fills.
    /// </summary>
    public decimal NetPrice => _openUnits == 0 ? 0 : _netTotal / _openUnits;

    /// <summary>The number of changes applied to this position, set by the book.</summary>
    public int Changes { get; internal set; }

    /// <summary>The book's mid-based cost to close the structure now; null when the book
    /// can't price it.</summary>
    public decimal? CloseMid => _book.CloseMid(this);

    /// <summary>The negated <see cref="CloseMid"/>; null while that is null.</summary>
    public decimal? ValueMid => CloseMid is { } m ? -m : null;

    /// <summary>
    /// Net per held unit at the legs' average prices: the sum of each leg's signed
    /// quantity times its average price, divided by <see cref="Units"/>. Zero when
    /// nothing is held.
    /// </summary>
    public decimal HeldPrice => Units == 0
        ? 0
        : _legs.Sum(l => l.Quantity * l.AveragePrice) / Units;

    /// <summary>The reason the position exited — <c>null</c> until set.</summary>
    public string? ExitReason { get; internal set; }

    /// <summary>When the entry filled; null until then.</summary>
    public DateTimeOffset? OpenedAt { get; private set; }

    /// <summary>When the position was closed out; null until then.</summary>
    public DateTimeOffset? ClosedAt { get; internal set; }

    /// <summary>
    /// Close the whole structure through the book. True when the book accepted
    /// the close.
    /// </summary>
    /// <param name="reason"/>
    public bool Close(string reason) => _book.Close(this, reason, null);

    /// <summary>
    /// Close only the given legs of the structure through the book. True when the
    /// book accepted the close.
    /// </summary>
    public bool Close(string reason, params OptionContract[] legs)
    {
        // Close(reason) passes null to mean the whole structure, so a null here is rejected rather
        // than forwarded as close-all. An empty array is forwarded.
        ArgumentNullException.ThrowIfNull(legs);
        return _book.Close(this, reason, legs);
    }

    /// <summary>
    /// Close this position with a caller-built order, tagged <c>reason</c>. True
    /// when the book accepted the order.
    /// </summary>
    public bool CloseWith(Order order, string reason) => _book.CloseWith(this, order, reason);

    /// <summary>
    /// Change the position without closing it, with a caller-built order tagged
    /// <c>reason</c>. True when the book accepted the order.
    /// </summary>
    public bool Change(Order order, string reason) => _book.Change(this, order, reason);

    /// <summary>Retire every working order for this position through the book.</summary>
    public void Cancel() => _book.Cancel(this);

    /// <summary>True while a working order for this position remains.</summary>
    public bool IsWorking => WorkingTickets.Count > 0;

    /// <summary>Every working order for this position, as a snapshot.</summary>
    public IReadOnlyList<OrderTicket> WorkingOrders => WorkingTickets.ToArray();

    /// <summary>
    /// This is the mutable list the book maintains. Callers get copies through WorkingOrders.
    /// </summary>
    internal List<OrderTicket> WorkingTickets { get; } = [];

    /// <summary>A short label: "position " followed by the tag.</summary>
    public override string ToString() => "position " + Tag;

    internal void ApplyLeg(OptionContract contract, int signedQuantity, decimal price)
    {
        var i = _legs.FindIndex(l => l.Contract.Equals(contract));
        if (i < 0)
        {
            // A zero quantity on an unheld contract adds no leg, so legs never hold zero.
            if (signedQuantity != 0)
                _legs.Add(new PositionLeg(contract, signedQuantity, price));
            return;
        }

        var leg = _legs[i];
        var newQty = leg.Quantity + signedQuantity;
        // A leg that nets to zero is removed and its average discarded. A later fill reopens it at
        // that fill's price.
        if (newQty == 0)
        {
            _legs.RemoveAt(i);
            return;
        }

        decimal avg;
        // Adding in the same direction gives a quantity-weighted average. Example: long 2 at 1.50
        // plus a buy of 1 at 3.00 gives long 3 at 2.00.
        if (Math.Sign(signedQuantity) == Math.Sign(leg.Quantity))
            avg = (leg.AveragePrice * Math.Abs(leg.Quantity)
                   + price * Math.Abs(signedQuantity)) / Math.Abs(newQty);
        else
            avg = Math.Sign(newQty) == Math.Sign(leg.Quantity) ? leg.AveragePrice : price;

        _legs[i] = leg with { Quantity = newQty, AveragePrice = avg };
    }

    /// <summary>
    /// Replace the contract of one held leg without closing it; the leg keeps its
    /// quantity and average price. A leg no longer held is left as is.
    /// </summary>
    internal void Restrike(OptionContract from, OptionContract to)
    {
        var i = _legs.FindIndex(l => l.Contract.Equals(from));
        // If from is not held, nothing changes and no error is raised.
        if (i >= 0)
            _legs[i] = _legs[i] with { Contract = to };
    }

    /// <summary>
    /// Accumulates across fills. NetPrice divides this by the units fixed at entry.
    /// </summary>
    internal void AddNet(decimal net) => _netTotal += net;

    internal void BookEntry(Fill fill)
    {
        OpenPrice = fill.NetPricePerUnit;
        // Fixed at the entry fill. Later partial closes change Units but not this divisor.
        _openUnits = fill.Units;
        OpenedAt = fill.Time;
    }
}
