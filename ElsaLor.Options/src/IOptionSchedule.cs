namespace ElsaLor.Options;

/// <summary>
/// The options strategy's schedule: <see cref="ElsaLor.Core.Strategies.ISchedule"/> with handlers
/// that take an <see cref="IOptionContext"/>.
/// </summary>
public interface IOptionSchedule
{
    /// <summary>Runs the handler each trading day at this time of day, Eastern.</summary>
    void At(TimeSpan timeOfDayEt, Action<IOptionContext> handler);

    /// <summary>Runs the handler once at this instant.</summary>
    void At(DateTimeOffset instant, Action<IOptionContext> handler);

    /// <summary>Runs the handler at every interval.</summary>
    void Every(TimeSpan interval, Action<IOptionContext> handler);

    /// <summary>Runs the handler at an offset from the market open.</summary>
    void OnMarketOpen(TimeSpan offset, Action<IOptionContext> handler);

    /// <summary>Runs the handler at an offset from the market close (16:15 ET).</summary>
    void OnMarketClose(TimeSpan offset, Action<IOptionContext> handler);
}
