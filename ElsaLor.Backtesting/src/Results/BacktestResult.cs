using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Results;

/// <summary>The canonical computed outputs of a backtest run (DESIGN.md §19).</summary>
/// <remarks>
/// Every metric is a stored field, not a method and not a getter, so that two
/// results compare and serialize as plain data (DESIGN.md §15) and none of them
/// is computed twice per run. The immutable record is the result.
/// <para>
/// Every number below is net of commission and slippage.
/// </para>
/// </remarks>
public sealed record BacktestResult
{
    public required IReadOnlyList<EquityPoint> EquityCurve { get; init; }
    public required IReadOnlyList<Fill> Fills { get; init; }

    /// <summary>Complete round trips, opened and wholly closed, in close order.</summary>
    public required IReadOnlyList<TradeRecord> Trades { get; init; }

    /// <summary>Every <em>position-track</em> round trip, the holding each <see cref="TradeRecord"/> touched included.</summary>
    /// <remarks>
    /// Unlike <see cref="Trades"/>, a position that reversed through flat is two records —
    /// which is what a per-position log should show, and what the merge hides.
    /// </remarks>
    public required IReadOnlyList<PositionRecord> Positions { get; init; }

    public required IReadOnlyList<DailyPnl> DailyBreakdown { get; init; }

    /// <summary>The book's value when the replay began, against which the run's gains and losses are measured.</summary>
    public required decimal StartingCapital { get; init; }
    /// <summary>
    /// This is the last curve point's equity, or the starting capital when the curve is empty.
    /// </summary>
    public required decimal EndingEquity { get; init; }
    public required decimal TotalPnl { get; init; }
    /// <summary>
    /// A 0..1 fraction of the running peak, not a percentage.
    /// </summary>
    public required double MaxDrawdown { get; init; }
    public required double Sharpe { get; init; }
    public required double Sortino { get; init; }
    /// <summary>
    /// Counted over positions, not over Trades; a position with zero P&amp;L counts in the total
    /// but is neither a win nor a loss.
    /// </summary>
    public required double WinRate { get; init; }
    /// <summary>
    /// 0 when there is neither gain nor loss, and positive infinity when there are gains but no
    /// losses.
    /// </summary>
    public required double ProfitFactor { get; init; }
    /// <summary>
    /// The number of positions, which can differ from Trades.Count.
    /// </summary>
    public required int TradeCount { get; init; }

    /// <summary>Overall return: total net P&amp;L over <see cref="StartingCapital"/> — <c>EndingEquity / StartingCapital − 1</c> by another name, so the headline figure reads the same way the period figures below do.</summary>
    public required double? TotalReturn { get; init; }

    /// <summary>Annualized growth of the book, as net P&amp;L would deliver it if it compounded — read as a projection from the period's rate, not as what this period returned.</summary>
    public required double? Cagr { get; init; }

    /// <summary>Annualized return over the period's worst peak-to-trough loss.</summary>
    public required double? Calmar { get; init; }

    /// <summary>The fraction of the run's trading days on which the book was holding anything.</summary>
    public required double? Exposure { get; init; }

    /// <summary>Mean realized P&amp;L per position — positive means a position won on average.</summary>
    public required decimal Expectancy { get; init; }

    public required decimal AverageWin { get; init; }

    /// <summary>Mean realized P&amp;L of the losing positions. Never positive.</summary>
    public required decimal AverageLoss { get; init; }

    public required decimal LargestWin { get; init; }

    /// <summary>The largest clear loss of the run. Never positive.</summary>
    public required decimal LargestLoss { get; init; }

    /// <summary>Sum of per-fill commission (DESIGN.md §6, §15.1).</summary>
    public required decimal TotalCommission { get; init; }

    /// <summary>Sum of per-leg slippage against the composite mid, over every fill (DESIGN.md §6, §11.5, §14).</summary>
    public required decimal TotalSlippage { get; init; }
}

/// <summary>One observation of the book's value, stamped with the time of the bar that produced it.</summary>
/// <param name="Time">The driver's notion of "now" at the moment of the observation (DESIGN.md §7).</param>
/// <param name="Cash">The book's cash balance at this point, net of all fills so far.</param>
/// <param name="Equity">Book value at this point: cash plus open positions marked at last (DESIGN.md §11.4, §11.17).</param>
public readonly record struct EquityPoint(DateTimeOffset Time, decimal Cash, decimal Equity);

/// <summary>
/// One completed round trip: a leg was opened and later closed in full, possibly
/// over intervening partial closes (DESIGN.md §1 conventions, §11.7).
/// </summary>
/// <param name="ExitPrice">Signed fill-to-fill — no composite-bid/ask slippage is taken from either end of the round trip (DESIGN.md §14.2).</param>
/// <param name="Commission">Sum of the per-fill commissions this round trip paid, netted into <see cref="Pnl"/>.</param>
/// <param name="Slippage">Book-value slippage accumulated across every fill on this leg's round trip (DESIGN.md §6).</param>
public readonly record struct TradeRecord(
    string Symbol,
    DateTimeOffset OpenTime,
    DateTimeOffset CloseTime,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal Pnl,
    decimal Commission,
    decimal Slippage);

/// <summary>One day's change in book value — the delta of the daily equity curve (DESIGN.md §19, §11.17).</summary>
/// <param name="Date">Trading day at which the change was observed (DESIGN.md §5.3 trading-date invariant).</param>
/// <param name="Pnl">End-of-day book value minus prior day's book value.</param>
public readonly record struct DailyPnl(DateOnly Date, decimal Pnl);
