using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting.Plots;

/// <summary>
/// Records the series a strategy draws through <c>ctx.Plot</c>, and applies two resource caps:
///
/// <list type="bullet">
///   <item><description>at most <see cref="MaxSeriesPerRun"/> series per run;</description></item>
///   <item><description>at most <see cref="MaxSamplesPerSeriesPerDay"/> samples of one series within
///   one trading day.</description></item>
/// </list>
///
/// A day cap drops that day's further samples of that series. A series over the series cap, or a
/// name that is unusable, records nothing, and the callback fires only for a sample that was
/// actually recorded. Each kind of rejection is reported once, as a warning through the strategy
/// logger.
///
/// <see cref="BeginDay"/> and <see cref="EndDay"/> bracket a trading day; the samples of every
/// completed day are kept for <see cref="Series"/>.
/// </summary>
public sealed class PlotRecorder
{
    /// <summary>At most this many series in one run.</summary>
    public const int MaxSeriesPerRun = 6;

    /// <summary>At most this many samples of one series within one trading day.</summary>
    public const int MaxSamplesPerSeriesPerDay = 400;

    /// <summary>The longest usable series name, after trimming.</summary>
    public const int MaxSeriesNameLength = 40;

    readonly IStrategyLogger _log;
    readonly Action<string, int, PlotSample>? _onRecorded;   // per sample actually recorded

    // series name -> first-appearance ordinal.
    readonly Dictionary<string, int> _ordinals = new(StringComparer.Ordinal);

    // Samples of every completed day, in the order days ended.
    readonly Dictionary<string, List<PlotSample>> _kept = new(StringComparer.Ordinal);

    // The open day's buffer — the one the day cap applies to. Moved to _kept and cleared at EndDay,
    // cleared again at BeginDay.
    readonly Dictionary<string, List<PlotSample>> _day = new(StringComparer.Ordinal);
    // The last value recorded today per series; a repeat of it is not drawn.
    readonly Dictionary<string, decimal?> _lastToday = new(StringComparer.Ordinal);

    /// <summary>
    /// The day-cap set is never cleared, so each series gets the day-cap warning once per run, not
    /// once per day.
    /// </summary>
    readonly HashSet<string> _dayCapWarned = new(StringComparer.Ordinal);
    bool _seriesCapWarned, _noInstantWarned, _nameWarned;

    /// <summary>Records the plot calls a strategy makes over a run.</summary>
    public PlotRecorder(IStrategyLogger log, Action<string, int, PlotSample>? onRecorded = null)
    {
        _log = log;
        _onRecorded = onRecorded;
    }

    /// <summary>Starts a trading day.</summary>
    public void BeginDay()
    {
        // The last values are cleared too, so a day's first sample is drawn even when it equals
        // the previous day's last one.
        _day.Clear();
        _lastToday.Clear();
    }

    /// <summary>
    /// Records one plotted value, against the recorder's instant.
    /// </summary>
    /// <param name="name">The strategy's series name.</param>
    /// <param name="value">A value, or <c>null</c> to leave a visible gap.</param>
    /// <param name="now">The run's recording instant.
    /// <c>null</c> means the instant is unknown: the value is dropped and the strategy warned once.</param>
    public void Plot(string name, decimal? value, DateTimeOffset? now)
    {
        // The instant is checked before the name, so a call before the first slice only ever
        // raises the instant warning, whatever its name.
        if (now is not { } at)
        {
            WarnNoInstant();
            return;
        }
        // The trimmed name is the key, so " RSI" and "RSI" are one series.
        if (NormalizedName(name) is not { } key)
        {
            WarnUnusableName();
            return;
        }
        // A gap for a series not yet registered returns here without using one of the run's series
        // slots.
        if (!Register(key, value))
            return;                                 // not registered: nothing drawn

        // The same value as the series' last one today is drawn once.
        if (_lastToday.TryGetValue(key, out var last) && last == value)
            return;
        var today = BufferFor(_day, key);
        // Replacement is tried before the day cap, so a sample at an instant already recorded
        // still lands when the day's buffer is full.
        if (ReplaceAtSameInstant(key, today, at, value))
            return;
        // Equality suffices: samples are only added below the cap, so the count never passes it.
        if (today.Count == MaxSamplesPerSeriesPerDay)
        {
            WarnDayCap(key, at);
            return;                                 // over the day cap: dropped
        }
        today.Add(new PlotSample(at, value));
        _lastToday[key] = value;
        // The callback sees the stored sample and the series' ordinal, and only once the sample is
        // in the buffer.
        _onRecorded?.Invoke(key, _ordinals[key], today[^1]);
    }

    static string? NormalizedName(string? name)
    {
        var key = name?.Trim() ?? string.Empty;
        // A null or blank name trims to empty and is rejected, as is one longer than the limit
        // after trimming; exactly 40 characters is accepted.
        return key.Length is 0 || key.Length > MaxSeriesNameLength ? null : key;
    }

    bool Register(string key, decimal? value)
    {
        if (_ordinals.ContainsKey(key))
            return true;
        // A gap does not start a new series.
        if (value is null)
            return false;
        // Ordinals grow by one per new series, so the count reaches the cap exactly; names already
        // registered passed above and keep working.
        if (_ordinals.Count == MaxSeriesPerRun)
        {
            WarnSeriesCap(key);
            return false;
        }
        // The count before insertion becomes the ordinal, so ordinals run 0 to MaxSeriesPerRun - 1
        // with no gaps.
        _ordinals[key] = _ordinals.Count;           // first appearance of THIS series
        return true;
    }

    // Whether the value replaced a newest sample at the same instant. That is today's newest, or,
    // when today has none yet, the newest kept sample.
    bool ReplaceAtSameInstant(string key, List<PlotSample> today, DateTimeOffset at, decimal? value)
    {
        var last = today;
        if (last.Count is 0)
        {
            // With nothing today and nothing kept, there is nothing to replace.
            if (!_kept.TryGetValue(key, out var kept) || kept.Count is 0)
                return false;
            // With today empty, a sample at the last kept instant overwrites that kept sample
            // instead of starting today's buffer.
            last = kept;
        }
        // Instants must match exactly; any other instant falls through to an append.
        if (last[^1].At != at)
            return false;
        last[^1] = new PlotSample(at, value);
        _lastToday[key] = value;                    // today's last sample, after the replacement
        _onRecorded?.Invoke(key, _ordinals[key], last[^1]);
        return true;
    }

    // Fetch-or-create the buffer a key's samples go to.
    static List<PlotSample> BufferFor(Dictionary<string, List<PlotSample>> buffers, string key)
    {
        if (buffers.TryGetValue(key, out var day))
            return day;
        day = new();
        buffers[key] = day;
        return day;
    }

    void WarnNoInstant()
    {
        if (_noInstantWarned) return;
        _noInstantWarned = true;
        _log.Warn("ctx.Plot was called before the first slice. There is no instant to record against, so "
            + "nothing was drawn. Plot from OnDayStart, OnData, a schedule handler or OnEnd, not from OnStart.");
    }

    void WarnUnusableName()
    {
        if (_nameWarned) return;
        _nameWarned = true;
        _log.Warn("ctx.Plot was called with an unusable series name; nothing was drawn. A name "
            + $"must be non-blank and at most {MaxSeriesNameLength} characters.");
    }

    void WarnSeriesCap(string key)
    {
        if (_seriesCapWarned) return;
        _seriesCapWarned = true;
        _log.Warn($"ctx.Plot: series \"{key}\" and any further new series are not drawn: a "
            + $"run may plot at most {MaxSeriesPerRun} series, and that many are already "
            + "in use.");
    }

    void WarnDayCap(string key, DateTimeOffset at)
    {
        // HashSet.Add is false for a series already warned, which keeps this to once per series.
        if (!_dayCapWarned.Add(key)) return;
        _log.Warn($"ctx.Plot: series \"{key}\" hit the {MaxSamplesPerSeriesPerDay}-sample limit "
            + $"for one trading day on {at:yyyy-MM-dd}; the rest of that day's samples are "
            + "not drawn. This is reported once per series.");
    }

    /// <summary>Ends the open trading day: its samples move to the run's records.</summary>
    public void EndDay()
    {
        // Each day's samples are appended after earlier days', so kept samples stay in day order;
        // the last-value map is left for BeginDay to clear.
        foreach (var (key, samples) in _day)
            BufferFor(_kept, key).AddRange(samples);
        _day.Clear();
    }

    /// <summary>Every series with kept samples, in ordinal order.</summary>
    public IReadOnlyList<PlotSeries> Series() =>
        _kept.Where(e => e.Value.Count > 0)
            .Select(e => new PlotSeries(e.Key, _ordinals[e.Key], e.Value))
            .OrderBy(s => s.Ordinal)
            .ToList();
}
