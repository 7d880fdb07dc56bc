using ElsaLor.Core.Calendars;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

/// <summary>An <see cref="ISchedule"/> that fires its handlers from the backtest driver's clock (DESIGN.md §5).</summary>
/// <remarks>
/// Every entry remembers how many trading days had elapsed when it was registered, and
/// <see cref="NotFiredFor"/> uses that to flag any schedule due during a run that has
/// already spanned the requested number of days and never fired — a time-of-day schedule
/// on a strategy that began mid-session waits for a crossing it never sees twice, and
/// that should be stated rather than discovered through an empty report. The flag is
/// reported once per entry.
/// </remarks>
public sealed class Scheduler : ISchedule
{
    private readonly List<Entry> _entries = [];

    private int _daysSeen;
    private DateOnly? _lastDay;

    private void Add(Entry e)
    {
        // Recording the counter at registration lets NotFiredFor measure days elapsed since this
        // schedule existed, so one registered mid-run is not flagged for days it could not have
        // seen.
        e.DaysSeenBefore = _daysSeen;
        _entries.Add(e);
    }

    /// <inheritdoc />
    public void At(TimeSpan timeOfDayEt, Action<IStrategyContext> handler) =>
        Add(new Entry { Kind = Kind.AtTimeOfDay, Time = timeOfDayEt, Handler = handler });

    /// <inheritdoc />
    public void At(DateTimeOffset instant, Action<IStrategyContext> handler) =>
        Add(new Entry { Kind = Kind.AtInstant, Instant = instant, Handler = handler });

    /// <inheritdoc />
    public void Every(TimeSpan interval, Action<IStrategyContext> handler)
    {
        // A zero or negative interval would fire on every tick, so it is refused at registration.
        if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval), interval, "Interval must be positive.");
        Add(new Entry { Kind = Kind.Every, Time = interval, Handler = handler });
    }

    /// <inheritdoc />
    public void OnMarketOpen(TimeSpan offset, Action<IStrategyContext> handler) =>
        Add(new Entry { Kind = Kind.OnOpen, Time = offset, Handler = handler });

    /// <inheritdoc />
    public void OnMarketClose(TimeSpan offset, Action<IStrategyContext> handler) =>
        Add(new Entry { Kind = Kind.OnClose, Time = offset, Handler = handler });

    /// <summary>Every registered schedule that has not fired during the run — its slot was never reached.</summary>
    /// <remarks>Worth stating in a report or a log: a time-of-day schedule on a strategy that began mid-session never sees the second crossing it needs, and the absence would otherwise read as "the hook never ran" rather than "the hook never got a chance to".</remarks>
    public IReadOnlyList<string> NeverFired() =>
        [.. _entries.Where(static e => !e.HasFired).Select(Describe)];

    /// <summary>The recurring schedules still unfired, and not yet reported, that a run already spanning <paramref name="days"/> trading days since their registration should have fired by now.</summary>
    /// <remarks>One-off instants are never reported here.</remarks>
    public IReadOnlyList<string> NotFiredFor(int days)
    {
        List<string> notes = [];
        foreach (Entry e in _entries)
        {
            // An entry is skipped when it is a one-off instant, has already fired, was already
            // reported, or has seen fewer than the requested days; with days of 0 every unfired
            // recurring entry qualifies at once.
            if (e.Kind == Kind.AtInstant || e.HasFired || e.NamedQuiet || _daysSeen - e.DaysSeenBefore < days) continue;
            // Marking before adding keeps a later call from naming the same entry again.
            e.NamedQuiet = true;
            notes.Add(Describe(e));
        }
        return notes;
    }

    /// <summary>
    /// The text mirrors the registration call, so a report line points to the call that made it.
    /// </summary>
    private static string Describe(Entry e) => e.Kind switch
    {
        Kind.AtInstant => $"At({e.Instant:O})",
        Kind.AtTimeOfDay => $"At({e.Time})",
        Kind.Every => $"Every({e.Time})",
        Kind.OnOpen => $"OnMarketOpen({e.Time})",
        Kind.OnClose => $"OnMarketClose({e.Time})",
        _ => e.Kind.ToString(),
    };

    /// <summary>Fires every schedule whose slot falls at or before <paramref name="now"/> and has not fired since.</summary>
    public void FireDue(DateTimeOffset now, IExchangeCalendar calendar, IStrategyContext ctx)
    {
        // Day boundaries are in the market's own clock.
        DateOnly date = calendar.TradingDayOf(now);
        // The counter advances on the first call of each new trading day, so it counts trading
        // days actually replayed; a day with no tick adds nothing to it.
        if (_lastDay != date) { _lastDay = date; _daysSeen++; }
        // IsDue records the firing as a side effect, so it must run once per entry per tick; each
        // handler gets the same context, in registration order.
        foreach (Entry e in _entries.Where(e => IsDue(e, now, date, calendar))) e.Handler(ctx);
    }

    private static bool IsDue(Entry e, DateTimeOffset now, DateOnly date, IExchangeCalendar calendar)
    {
        // A handler arrives with the crossing tick (DESIGN.md §5), so a slot is due only once
        // some tick has reached it.
        return e.Kind switch
        {
            Kind.AtInstant => FireOnce(e, now >= e.Instant),
            Kind.AtTimeOfDay => FireOncePerDay(e, date, now >= calendar.MarketTimeOfDay(date, TimeOnly.FromTimeSpan(e.Time))),
            Kind.OnOpen => IsSessionEdgeDue(e, now, date, calendar, fromOpen: true),
            Kind.OnClose => IsSessionEdgeDue(e, now, date, calendar, fromOpen: false),
            Kind.Every => IsIntervalDue(e, now),
            _ => false,
        };
    }

    /// <summary>
    /// Latches permanently: once reached, later ticks never fire it again, even if time were
    /// replayed.
    /// </summary>
    private static bool FireOnce(Entry e, bool reached)
    {
        if (e.FiredOnce || !reached) return false;
        e.FiredOnce = true;
        return true;
    }

    /// <summary>
    /// Keyed on the trading day, so a slot fires at most once per day however many ticks pass it,
    /// and fires again on the next day's first tick at or past it.
    /// </summary>
    private static bool FireOncePerDay(Entry e, DateOnly date, bool reached)
    {
        if (e.LastFiredDate == date || !reached) return false;
        e.LastFiredDate = date;
        return true;
    }

    private static bool IsSessionEdgeDue(Entry e, DateTimeOffset now, DateOnly date, IExchangeCalendar calendar, bool fromOpen)
    {
        // Open and close hooks never fire on a non-trading day, while a time-of-day hook has no
        // such check.
        if (!calendar.IsTradingDay(date)) return false;
        // The offset is added to the edge, so a negative offset fires before the close; for
        // example a close at 16:00 with an offset of -5 minutes is due from 15:55.
        DateTimeOffset sessionEdge = (fromOpen ? calendar.SessionOpen(date) : calendar.SessionClose(date)) + e.Time;
        return FireOncePerDay(e, date, now >= sessionEdge);
    }

    private static bool IsIntervalDue(Entry e, DateTimeOffset now)
    {
        // The first tick always fires, and later firings are spaced from the tick that actually
        // fired, not from a fixed grid; with a 5-minute interval and ticks at 9:30, 9:36 and 9:40,
        // it fires at 9:30 and 9:36 only.
        if (e.LastFired is { } last && now - last < e.Time) return false;
        e.LastFired = now;
        return true;
    }

    private sealed class Entry
    {
        public required Kind Kind { get; init; }
        public required Action<IStrategyContext> Handler { get; init; }
        public TimeSpan Time { get; init; }
        public DateTimeOffset Instant { get; init; }
        public bool FiredOnce { get; set; }
        public DateOnly? LastFiredDate { get; set; }
        public DateTimeOffset? LastFired { get; set; }

        /// <summary>The day counter's reading when this schedule was registered.</summary>
        public int DaysSeenBefore { get; set; }

        /// <summary>Set once the coverage report has named this schedule as not having fired, so it is reported once.</summary>
        public bool NamedQuiet { get; set; }

        /// <summary>Whether any tick has crossed this schedule's slot.</summary>
        public bool HasFired => FiredOnce || LastFiredDate is not null || LastFired is not null;
    }

    private enum Kind { AtInstant, AtTimeOfDay, Every, OnOpen, OnClose }
}
