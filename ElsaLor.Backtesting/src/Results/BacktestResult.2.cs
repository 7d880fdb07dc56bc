using ElsaLor.Backtesting.Plots;
using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Results;

/// <summary>Everything the backtester produced: equity curve, fills, trades, positions and performance metrics.</summary>
public sealed record BacktestResult
{
    /// <summary>Marked-to-market equity curve.</summary>
    public required IReadOnlyList<EquityPoint> EquityCurve { get; init; }

    /// <summary>Every fill callback.</summary>
    public required IReadOnlyList<Fill> Fills { get; init; }

    /// <summary>Complete round trips, opened and wholly closed, in close order.</summary>
    public required IReadOnlyList<TradeRecord> Trades { get; init; }

    /// <summary>Every <em>position-track</em> round trip, the holding each <see cref="TradeRecord"/> touched included.</summary>
    /// <remarks>
    /// Unlike <see cref="Trades"/>, a position that reversed through flat is two records —
    /// which is what a per-position log should show, and what the merge hides.
    /// </remarks>
    public required IReadOnlyList<PositionRecord> Positions { get; init; }

    /// <summary>Per-session P&amp;L, for a day-by-day view.</summary>
    public required IReadOnlyList<DailyPnl> DailyBreakdown { get; init; }

    /// <summary>Per-session underlying price + regime (the level-aware replayer's reference series); empty under the legacy replayer.</summary>
    public IReadOnlyList<UnderlyingPoint> UnderlyingCurve { get; init; } = Array.Empty<UnderlyingPoint>();

    /// <summary>Per-strategy <see cref="PlotSeries"/> (gated by the strategy's <c>BacktestPlots</c> / <c>LivePlots</c> policy). Empty when no plots were emitted.</summary>
    public IReadOnlyList<PlotSeries> Plots { get; init; } = Array.Empty<PlotSeries>();

    /// <summary>Capital the backtest started with.</summary>
    public required decimal StartingCapital { get; init; }

    /// <summary>Final portfolio equity.</summary>
    public required decimal EndingEquity { get; init; }

    /// <summary>Equity P&amp;L (ending minus starting).</summary>
    public required decimal TotalPnl { get; init; }

    /// <summary>Maximum peak-to-trough drawdown, as a fraction in [0, 1].</summary>
    public required double MaxDrawdown { get; init; }

    /// <summary>Sharpe ratio over the daily equity returns (zero when they have no variance).</summary>
    public required double Sharpe { get; init; }

    /// <summary>Sortino ratio over the daily equity returns (downside deviation in the denominator; zero when there are no negative days).</summary>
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

    /// <summary>Mean profit across winning round trips. Zero when there are no winners.</summary>
    public required decimal AverageWin { get; init; }

    /// <summary>Mean loss across losing round trips (signed, negative). Zero when there are no losers.</summary>
    public required decimal AverageLoss { get; init; }

    /// <summary>The single largest winning round trip. Zero when there are no winners.</summary>
    public required decimal LargestWin { get; init; }

    /// <summary>The single largest losing round trip (signed, negative). Zero when there are no losers.</summary>
    public required decimal LargestLoss { get; init; }

    /// <summary>Per-bar latest entry margin. Empty curve and null aggregates when margin enforcement is unset.</summary>
    public IReadOnlyList<MarginPoint> MarginCurve { get; init; } = Array.Empty<MarginPoint>();

    /// <summary>Peak entry margin observed across the run; 0 when margin enforcement is unset.</summary>
    public decimal PeakMargin { get; init; }

    /// <summary>Average entry margin across the run; 0 when margin enforcement is unset.</summary>
    public decimal AverageMargin { get; init; }

    /// <summary>
    /// Peak margin ÷ current equity expressed as a percentage; null when margin enforcement is unset
    /// (the field is meaningless without entry leverage configured).
    /// </summary>
    public double? MarginUtilization { get; init; }

    /// <summary>Count of candidate orders the budget rejected. Always 0 when margin enforcement is unset.</summary>
    public int RejectedOrders { get; init; }

    /// <summary>The total top-up raised when capital-raise mode is on; null when off (the typical path).</summary>
    public decimal? CapitalRaisedFrom { get; init; }

    /// <summary>
    /// Sessions skipped because the per-day <c>MarginBudget</c> exhausted with no fills placed.
    /// Used to disambiguate "no trades this day" from "engine bug" in coverage reports.
    /// </summary>
    public int MarginDaysSkipped { get; init; }

    /// <summary>
    /// Total broker commission across every fill in the run (sum of <c>Fill.Commission</c>). Zero when
    /// the profile's <c>Costs</c> block is absent or all rates are zero.
    /// </summary>
    public decimal TotalCommission { get; init; }

    /// <summary>Sum of per-leg slippage against the composite mid, over every fill (DESIGN.md §6, §11.5, §14).</summary>
    public decimal TotalSlippage { get; init; }
}
