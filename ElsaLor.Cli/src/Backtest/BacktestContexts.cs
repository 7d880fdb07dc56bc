using ElsaLor.Backtesting;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Options;

namespace ElsaLor.Cli.Backtest;

/// <summary>The CLI-render callbacks a backtest reports through.</summary>
public sealed record BacktestReporting(
    IProgress<BacktestProgress> Progress,
    IProgress<HistoryFetchProgress> HistoryProgress,
    IStrategyLogger Log);

/// <summary>What a backtest covers and how its option data is selected and cleaned.</summary>
public sealed record BacktestScope(
    OptionSelector Envelope,
    OptionSelector? Band,
    DateOnly RunStart,
    DateOnly RunEnd,
    OptionDataSpec OptionData)
{
    /// <summary>How the option chains are cleaned; the harness runs the full set.</summary>
    public QuoteCleaning Cleaning { get; init; } = QuoteCleaning.AllOn;
}
