using System.Linq;

namespace ElsaLor.Core.Calendars;

/// <summary>
/// The instance a run is handed. A strategy is never handed the dataset itself.
/// </summary>
/// <param name="now">
/// The run's clock; events that were not scheduled stay hidden until this clock reaches them.
/// </param>
public sealed class EconomicCalendar(EconomicEventSet set, Func<DateTimeOffset> now) : IEconomicCalendar
{
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    private static readonly EconomicEventKind[] AllKinds = Enum.GetValues<EconomicEventKind>();

    public bool IsEventDay(DateOnly date, params EconomicEventKind[] kinds)
    {
        var asked = Resolve(kinds);
        RequireFrom(asked[0], date);
        foreach (var kind in asked) RequireCovered(kind, date);

        // Every asked kind must be covered through the date, even one with no events; a single
        // uncovered kind throws rather than answering false.
        return set.Events.Any(e => asked.Contains(e.Kind) && IsVisible(e) && EtDate(e.At) == date);
    }

    public IReadOnlyList<EconomicEvent> On(DateOnly date)
    {
        RequireFrom(AllKinds[0], date);
        foreach (var kind in AllKinds) RequireCovered(kind, date);

        return set.Events.Where(e => IsVisible(e) && EtDate(e.At) == date).ToList();
    }

    public EconomicEvent? Next(params EconomicEventKind[] kinds)
    {
        var asked = Resolve(kinds);
        // The clock is read once so the visibility cutoff and the "after now" test in one call
        // cannot drift apart.
        var frozen = now();
        // Only the first asked kind is passed for the lower-bound check; KnownFrom is shared by
        // the whole set, so any kind gives the same date test.
        RequireFrom(asked[0], EtDate(frozen));

        // Coverage is per kind, so the known horizon is the shortest one among the asked kinds.
        var horizonKind = asked[0];
        var horizon = KnownThrough(horizonKind);
        foreach (var kind in asked.Skip(1))
        {
            var through = KnownThrough(kind);
            // A kind with no coverage at all (null) always wins, since EndsBefore treats null as
            // ending before any date; that makes the later check throw.
            if (EndsBefore(through, horizon))
            {
                horizonKind = kind;
                horizon = through;
            }
        }

        // This takes the first match in stored order, so it is the earliest only when set.Events
        // is kept in time order.
        var next = set.Events.FirstOrDefault(e =>
            asked.Contains(e.Kind) && IsVisible(e) && e.At > frozen);

        // The search result is only trusted when it lands inside the shortest horizon; an event
        // past it could hide an earlier one of a kind whose data stops sooner, so the lookup fails
        // instead of answering.
        if (next is null || horizon is null || EtDate(next.At) > horizon.Value)
            throw new EconomicCalendarCoverageException(horizonKind, horizon, EtDate(next?.At ?? frozen), set.KnownFrom);

        return next;
    }

    public IReadOnlyList<EconomicEvent> Between(DateTimeOffset from, DateTimeOffset to)
    {
        // The end of the window is what has to fall inside coverage — a range reaching past it
        // would silently report "nothing happened" for a stretch nobody ever recorded.
        RequireFrom(AllKinds[0], EtDate(from));
        foreach (var kind in AllKinds) RequireCovered(kind, EtDate(to));

        return set.Events.Where(e => !e.Unscheduled && e.At >= from && e.At <= to).ToList();
    }

    public DateOnly? KnownThrough(EconomicEventKind kind) =>
        set.KnownThrough.TryGetValue(kind, out var date) ? date : null;

    public DateOnly? KnownFrom => set.KnownFrom;

    /// <summary>
    /// An unscheduled event does not exist yet until its time has come — the strategy
    /// finds out the same way it would have found out on the day it was announced.
    /// </summary>
    private bool IsVisible(EconomicEvent e) => !e.Unscheduled || e.At <= now();

    private void RequireCovered(EconomicEventKind kind, DateOnly date)
    {
        var through = KnownThrough(kind);
        if (through is null || date > through.Value)
            throw new EconomicCalendarCoverageException(kind, through, date, set.KnownFrom);
    }

    private void RequireFrom(EconomicEventKind kind, DateOnly date)
    {
        // With no KnownFrom set, any date passes this check.
        if (set.KnownFrom is { } from && date < from)
            throw new EconomicCalendarCoverageException(kind, KnownThrough(kind), date, from);
    }

    /// <summary>
    /// An empty kinds list means all kinds, so asked[0] never indexes an empty array.
    /// </summary>
    private static EconomicEventKind[] Resolve(EconomicEventKind[] kinds) => kinds.Length == 0 ? AllKinds : kinds;

    private static bool EndsBefore(DateOnly? a, DateOnly? b) => b is not null && (a is null || a < b);

    /// <summary>
    /// Dates are taken on the New York wall clock, so 2025-03-10T02:00Z counts as March 9, since it
    /// is 22:00 Eastern the evening before.
    /// </summary>
    private static DateOnly EtDate(DateTimeOffset instant) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, Eastern).DateTime);
}

/// <summary>
/// A run with no economic-event data at all. Every member throws
/// <see cref="EconomicCalendarUnavailableException"/>.
///
/// Singleton: there is nothing to carry, and one shared instance keeps "no source"
/// reference-equal to itself.
/// </summary>
public sealed class UnavailableEconomicCalendar : IEconomicCalendar
{
    public static readonly UnavailableEconomicCalendar Instance = new();
    private UnavailableEconomicCalendar() { }

    public bool IsEventDay(DateOnly date, params EconomicEventKind[] kinds) => throw new EconomicCalendarUnavailableException();
    public IReadOnlyList<EconomicEvent> On(DateOnly date) => throw new EconomicCalendarUnavailableException();
    public EconomicEvent? Next(params EconomicEventKind[] kinds) => throw new EconomicCalendarUnavailableException();
    public IReadOnlyList<EconomicEvent> Between(DateTimeOffset from, DateTimeOffset to) => throw new EconomicCalendarUnavailableException();
    public DateOnly? KnownThrough(EconomicEventKind kind) => throw new EconomicCalendarUnavailableException();
    public DateOnly? KnownFrom => throw new EconomicCalendarUnavailableException();
}

public sealed class EconomicCalendarUnavailableException() : InvalidOperationException(
    "This run was given no economic-event data, so ctx.Events cannot answer. Backtests get it from "
    + "EvdeVel automatically; for a live run, update the app and launch again.");
