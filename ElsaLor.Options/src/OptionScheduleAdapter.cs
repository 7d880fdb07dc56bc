namespace ElsaLor.Options;

using System;
using ElsaLor.Core.Strategies;

/// <summary>
/// Core.Strategies.ISchedule's handler is <c>Action&lt;IStrategyContext&gt;</c>, so an
/// <c>Action&lt;IOptionContext&gt;</c> can't be passed there directly. Wraps each handler,
/// casting the context, and forwards to the inner instance.
/// </summary>
public sealed class OptionScheduleAdapter : IOptionSchedule
{
    readonly ISchedule _inner;
    public OptionScheduleAdapter(ISchedule inner) => _inner = inner;

    /// <summary>
    /// The cast runs each time the callback fires, so a context that isn't an IOptionContext throws
    /// InvalidCastException then, not at registration. Each call registers a new wrapper, so the
    /// inner schedule never sees the original handler.
    /// </summary>
    public void At(System.TimeSpan timeOfDayEt, Action<IOptionContext> handler) =>
        _inner.At(timeOfDayEt, c => handler((IOptionContext)c));
    public void At(DateTimeOffset instant, Action<IOptionContext> handler) =>
        _inner.At(instant, c => handler((IOptionContext)c));
    public void Every(System.TimeSpan interval, Action<IOptionContext> handler) =>
        _inner.Every(interval, c => handler((IOptionContext)c));
    public void OnMarketOpen(TimeSpan offset, Action<IOptionContext> handler) =>
        _inner.OnMarketOpen(offset, c => handler((IOptionContext)c));
    public void OnMarketClose(TimeSpan offset, Action<IOptionContext> handler) =>
        _inner.OnMarketClose(offset, c => handler((IOptionContext)c));
}
