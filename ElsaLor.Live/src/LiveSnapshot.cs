using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Live;

/// <summary>
/// One standing position at the snapshot, carrying what the dashboard reads off it beside the position itself —
/// the quote it was last marked at and the unrealized P&amp;L that mark implies. <see cref="Mark"/> null means no
/// mark this pass (the quote went dead), and the dashboard shows the dash, not an invented number.
/// </summary>
public sealed record LiveSnapshotPosition(
    IPosition Position,
    decimal? Mark,
    decimal? UnrealizedPnl);

/// <summary>One order and the status the observe pass read off it.</summary>
public sealed record LiveSnapshotOrder(Order Order, OrderStatus Status);

/// <summary>
/// The portfolio at one instant, from the run's own books — the single source the dashboard's account, positions,
/// and orders panels read, and the live strategy command reads its decision context from. Nothing here is mirror
/// state: it answers "what does the run hold and owe", never what a broker browser would show. Record equality
/// over the immutable values is how the panel skips a repaint when nothing changed.
/// </summary>
/// <param name="At">When the snapshot was taken.</param>
/// <param name="Spot">The underlying's last price at the snapshot, or null before one arrives.</param>
/// <param name="Positions">The standing positions.</param>
/// <param name="Orders">The orders and their statuses.</param>
/// <param name="RealizedPnl">Realized P&amp;L.</param>
/// <param name="UnrealizedPnl">Mark-to-market across the book; null until every open position has a mark.</param>
/// <param name="Equity">Realized + unrealized; null when there is no full mark.</param>
/// <param name="FillCount">Fills the run has applied since it started.</param>
/// <param name="MarksComplete">True when every open position was marked this pass, i.e. equity is real rather than estimated.</param>
/// <param name="MarginRequirement">
/// What holding the book would cost to open, when the account price could be asked this pass; null when it
/// could not, and the dashboard then states what it knows rather than a number it does not have.
/// </param>
public sealed record LiveSnapshot(
    DateTimeOffset At,
    decimal? Spot,
    IReadOnlyList<LiveSnapshotPosition> Positions,
    IReadOnlyList<LiveSnapshotOrder> Orders,
    decimal RealizedPnl,
    decimal? UnrealizedPnl,
    decimal? Equity,
    int FillCount,
    bool MarksComplete,
    decimal? MarginRequirement = null);
