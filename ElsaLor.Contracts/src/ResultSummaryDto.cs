namespace ElsaLor.Contracts;

/// <summary>
/// The wire summary of a finished run, carried by <see cref="ResultEvent"/>: the totals, the ratios,
/// the per-trade extremes, the margin figures and the costs. <c>ProfitFactor</c> arrives encoded by
/// <see cref="ProfitFactorSentinel"/>.
/// </summary>
public sealed record ResultSummaryDto(
    decimal StartingCapital,
    decimal EndingEquity,
    decimal TotalPnl,
    double MaxDrawdown,
    double Sharpe,
    double Sortino,
    double WinRate,
    double ProfitFactor,
    int TradeCount,
    double? TotalReturn,
    double? Cagr,
    double? Calmar,
    double? Exposure,
    decimal Expectancy,
    decimal AverageWin,
    decimal AverageLoss,
    decimal LargestWin,
    decimal LargestLoss,
    decimal PeakMargin,
    decimal AverageMargin,
    double? MarginUtilization,
    int RejectedOrders,
    int MarginDaysSkipped,
    decimal TotalCommission,
    decimal TotalSlippage,
    decimal? CapitalRaisedFrom);
