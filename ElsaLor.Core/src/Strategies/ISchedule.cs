using System;

namespace ElsaLor.Core.Strategies;

/// <summary>
/// Registration-time scheduling of strategy handlers.
/// </summary>
public interface ISchedule
{
    /// <summary>
    /// Takes a time of day, while the next overload takes one absolute instant.
    /// </summary>
    void At(TimeSpan timeOfDayEt, Action<IStrategyContext> handler);
    void At(DateTimeOffset instant, Action<IStrategyContext> handler);
    /// <summary>
    /// Repeats at the interval. All handlers are registered up front, at registration time.
    /// </summary>
    void Every(TimeSpan interval, Action<IStrategyContext> handler);

    /// <summary>Runs the handler at an offset from the market open.</summary>
    void OnMarketOpen(TimeSpan offset, Action<IStrategyContext> handler);

    /// <summary>Runs the handler at an offset from the market close.</summary>
    void OnMarketClose(TimeSpan offset, Action<IStrategyContext> handler);
}
