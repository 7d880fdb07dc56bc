/*
 * Copies each BacktestResult metric by position into ResultSummaryDto, the same metrics
 * ResultExporter puts in summary.json plus total commission and slippage.
 */
using ElsaLor.Backtesting.Results;
using ElsaLor.Contracts;

namespace ElsaLor.Cli.Output;

/// <summary>Maps an engine <see cref="BacktestResult"/> to its wire DTO.</summary>
public static class ResultSummaryMapper
{
    /// <summary>
    /// Arguments bind by position, so their order must match the DTO constructor; profit factor
    /// goes through ProfitFactorSentinel.Encode rather than raw.
    /// </summary>
    public static ResultSummaryDto From(BacktestResult r)
        => new(r.StartingCapital, r.EndingEquity, r.TotalPnl, r.MaxDrawdown,
            r.Sharpe, r.Sortino, r.WinRate,
            ElsaLor.Contracts.ProfitFactorSentinel.Encode(r.ProfitFactor),
            r.TradeCount,
            r.TotalReturn, r.Cagr, r.Calmar,
            r.Exposure, r.Expectancy,
            r.AverageWin, r.AverageLoss, r.LargestWin, r.LargestLoss,
            r.PeakMargin, r.AverageMargin, r.MarginUtilization,
            r.RejectedOrders, r.MarginDaysSkipped,
            r.TotalCommission, r.TotalSlippage, r.CapitalRaisedFrom);
}
