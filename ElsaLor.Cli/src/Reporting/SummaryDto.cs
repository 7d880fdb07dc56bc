/*
 * Holds one run's summary figures in a single immutable record. Money amounts are decimal and
 * ratios are double, some of them nullable, and it carries the equity, daily, trade, position and
 * fill row lists.
 */
namespace ElsaLor.Cli.Reporting;

/// <summary>
/// As a positional record it takes its values in declaration order; its generated equality compares
/// the list members by reference, not by their contents.
/// </summary>
internal sealed record SummaryDto(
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
    decimal? CapitalRaisedFrom,
    IReadOnlyList<EquityRowDto> Equity,
    IReadOnlyList<DailyRowDto> Daily,
    IReadOnlyList<TradeRowDto> Trades,
    IReadOnlyList<PositionRowDto> Positions,
    IReadOnlyList<FillRowDto> Fills);
