/*
 * Supplies a shared backtest fixture: RunAsync turns each minute of the morning into an option
 * market holding a put chain priced around that minute's spot, then runs the given strategy over
 * those markets through the backtest engine.
 */
using ElsaLor.Backtesting;
using ElsaLor.Backtesting.Fills;
using ElsaLor.Backtesting.Results;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Pricing;
using ElsaLor.Options;

namespace ElsaLor.Tests.Strategies;

/// <summary>
/// One SPXW session replayed minute by minute from 09:31 to 10:10 ET: spot 5250 unless the run
/// moves it, puts two days out at strikes 5150..5300, delta -0.30 near 5230.
/// </summary>
static class OptionDay
{
    public static readonly DateOnly Day = new(2024, 6, 3);
    public const decimal Spot = 5250m;

    public static Task<BacktestResult> RunAsync(OptionStrategyBase strategy, Func<DateTimeOffset, decimal>? spotAt = null)
    {
        var underlying = OptionUnderlying.ForRoots([Root.SPXW]).Instrument;
        // Minutes 31 through 70 after 09:00 give the 40 slices from 09:31 to 10:10.
        var slices = Enumerable.Range(31, 40).Select(minute => At(9, 0).AddMinutes(minute)).Select(time =>
            new MarketSlice<OptionMarket>(time, new OptionMarket(Chain(spotAt?.Invoke(time) ?? Spot), underlying)));
        var engine = new BacktestEngine<OptionMarket>(
            new InMemoryMarketDataSource<OptionMarket>(slices), new UsCboeOptionsCalendar(),
            new BacktestModels<OptionMarket>(new MidpointFillModel(), new PerContractCommissionModel(0.65m)),
            new BacktestConfig());
        // The engine is passed for two context parameters, alongside the strategy's own universe.
        return engine.RunAsync(strategy, new OptionStrategyContext(engine, engine, underlying, strategy.DefineUniverse()));
    }

    public static DateTimeOffset At(int hour, int minute) =>
        new(Day.ToDateTime(new TimeOnly(hour, minute)), TimeSpan.FromHours(-4));

    /// <summary>
    /// Sixteen put strikes from 5150 to 5300 in steps of 10, each priced at intrinsic plus time
    /// value 10 x e^(-|strike - spot|/40) and quoted 0.10 either side of mid; at spot 5250, strike
    /// 5250 has mid 10.00 and delta -0.5, while strike 5230 has mid about 6.07 and delta -0.5 x
    /// e^-0.5, about -0.30.
    /// </summary>
    static OptionChain Chain(decimal spot) => new(spot,
        from strike in Enumerable.Range(0, 16).Select(i => 5150m + 10m * i)
        let distance = (double)(strike - spot)
        let mid = Math.Max(0m, strike - spot) + 10m * (decimal)Math.Exp(-Math.Abs(distance) / 40)
        let delta = distance < 0 ? -0.5 * Math.Exp(distance / 40) : -1 + 0.5 * Math.Exp(-distance / 40)
        select new OptionQuote(new OptionContract(Root.SPXW, Day.AddDays(2), strike, Right.Put),
            new Quote(Math.Round(mid - 0.1m, 2), Math.Round(mid + 0.1m, 2), 10, 10, null),
            new Greeks(delta, 0.01, 0, 0, 0, 0.2)));
}
