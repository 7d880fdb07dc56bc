/*
 * Builds the engine from its data source, calendar, models and config, and exposes its clock and
 * current snapshot. The provider is made from the fill and commission models, and the portfolio
 * from the starting capital and mark check. The volatility and economic-event readers are tied to
 * the simulation clock, not the wall clock. Now converts the latest slice's time to market time.
 */
using ElsaLor.Backtesting.Execution;
using ElsaLor.Backtesting.Plots;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

// The engine's constructor, its clock and its market snapshot.
public sealed partial class BacktestEngine<TMarket>
{
    /// <summary>
    /// The declared volatility readings as of the simulation clock.
    /// </summary>
    public IVolatilityReadings Volatility => _volatility;

    /// <summary>
    /// The whole run. <paramref name="data"/> produces the market stream, <paramref name="calendar"/>
    /// supplies the trading clock, and <paramref name="models"/> carries the fill, commission,
    /// margin and settlement models.
    /// </summary>
    /// <param name="history">
    /// The full historical record: warmed against once at the run's start, and trimmed to each
    /// day's past as that day arrives.
    /// </param>
    /// <param name="volatility">The declared volatility record's readings as of each moment of the run.</param>
    public BacktestEngine(
        IMarketDataSource<TMarket> data,
        IExchangeCalendar calendar,
        BacktestModels<TMarket> models,
        BacktestConfig config,
        StrategyHistory? history = null,
        DeclaredVolatility? volatility = null,
        EconomicEventSet? economicEvents = null)
    {
        _data = data;
        _calendar = calendar;
        _settlement = models.Settlement;
        _adjustments = models.Adjustments;
        _config = config;
        _provider = new SimulatedExecutionProvider(models.Fill, models.Commission);
        _portfolio = new Portfolio(config.StartingCapital, models.MarkCheck);
        // Kept apart from the config, because fitting the starting capital can raise it later in
        // the run.
        _startingCapital = config.StartingCapital;
        _plots = new PlotRecorder(_config.Logger);
        _margin = models.Margin;
        // An empty history when none is given, so warm-up and daily trimming still have a record
        // to work on.
        _fullHistory = history ?? StrategyHistory.Empty;
        // An absent record becomes None, so Volatility is never null.
        _volatility = new VolatilityAsOf(volatility ?? DeclaredVolatility.None, calendar);
        // Given a delegate to Now rather than a time, so every query reads the simulation clock as
        // it stands. Without an event set, a placeholder calendar is used.
        _events = economicEvents is { } set ? new EconomicCalendar(set, () => Now) : UnavailableEconomicCalendar.Instance;
    }

    /// <summary>
    /// The market time to stamp log lines with while the replay is under way; <c>null</c> before
    /// the first slice and after the replay has ended.
    /// </summary>
    private DateTimeOffset? MarketTimeOfLine() => _started && !_replayEnded ? Now : null;

    /// <summary>The exchange-local clock: the most recent slice's timestamp.</summary>
    public DateTimeOffset Now => _calendar.ToMarketTime(_now);

    /// <summary>
    /// The current snapshot of market data. Throws before the first slice.
    /// </summary>
    public TMarket Current => _current ?? throw new InvalidOperationException("No market snapshot yet (before the first slice).");

    /// <summary>
    /// Every instrument the backtest is still attending to: instruments with an open position
    /// and instruments with a resting order.
    /// </summary>
    public IReadOnlyCollection<IInstrument> PinnedSymbols()
    {
        // A set, so an instrument both held and resting is listed once.
        var pinned = new HashSet<IInstrument>();
        foreach (var position in _portfolio.OpenPositions)
            pinned.Add(position.Instrument);
        foreach (var instrument in _provider.RestingOrderInstruments)
            pinned.Add(instrument);
        return pinned;
    }
}
