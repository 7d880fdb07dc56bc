using ElsaLor.Core.Calendars;
using ElsaLor.Core.Indicators;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Core.Strategies;

/// <summary>
/// What a strategy sees and does through while it runs: the clock, the portfolio, orders,
/// subscriptions, indicators, the day's session, history, volatility, calendars and the schedule.
/// </summary>
public interface IStrategyContext
{
    /// <summary>The run's clock, in exchange time.</summary>
    DateTimeOffset Now { get; }
    IPortfolio Portfolio { get; }
    OrderTicket Submit(Order order);
    void Cancel(OrderTicket ticket);
    void Modify(OrderTicket ticket, decimal newNetLimit);
    IReadOnlyList<OrderTicket> OpenOrders { get; }
    void Subscribe(IEnumerable<IInstrument> instruments);
    void Subscribe(UniverseSpec spec);
    void Unsubscribe(IEnumerable<IInstrument> instruments);
    IStrategyLogger Log { get; }
    IIndicatorRegistry Indicators { get; }
    DaySession Day { get; }
    StrategyHistory History { get; }
    IVolatilityReadings Volatility { get; }
    IExchangeCalendar Calendar { get; }
    IEconomicCalendar Events { get; }

    /// <summary>Records a named value for the run's chart; null leaves a gap.</summary>
    void Plot(string name, decimal? value);

    /// <summary>Stops the strategy: cancels its orders and closes what it holds.</summary>
    void HaltAndFlatten(string reason);
    ISchedule Schedule { get; }
}

/// <summary>What a strategy asks a market-data source to stream, selected rather than listed.</summary>
public abstract record UniverseSpec;

/// <summary>A logger that drops everything.</summary>
public sealed class NullStrategyLogger : IStrategyLogger
{
    public static NullStrategyLogger Instance { get; } = new();
    private NullStrategyLogger() { }
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message) { }
}
