using ElsaLor.Core.Execution;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Pricing;

namespace ElsaLor.Backtesting;

/// <summary>
/// The pricing models a backtest runs against. Every model but <see cref="Fill"/>
/// and <see cref="Commission"/> is optional.
/// </summary>
/// <param name="Settlement">The settlement model, if any.</param>
/// <param name="Margin">The margin model, if any.</param>
/// <param name="Adjustments">The contract adjustments, if any.</param>
/// <param name="MarkCheck">The book mark check, if any.</param>
public sealed record BacktestModels<TMarket>(
    IFillModel Fill,
    ICommissionModel Commission,
    ISettlementModel<TMarket>? Settlement = null,
    IMarginModel<TMarket>? Margin = null,
    IContractAdjustments? Adjustments = null,
    IBookMarkCheck? MarkCheck = null)
    where TMarket : class, IMarketPrices;
