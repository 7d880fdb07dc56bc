namespace ElsaLor.Core.Calendars;

/// <summary>
/// One governed economic date: what it is, and when it happens.
/// </summary>
/// <param name="Kind">Which governed event this is.</param>
/// <param name="At">When it takes place, as recorded in the source.</param>
/// <param name="Unscheduled">True when the event happened without ever appearing on the pinned calendar — a snap FOMC call between meetings. Such a record is real history for <see cref="IEconomicCalendar.On"/> but is excluded from the pinned-calendar queries such as <see cref="IEconomicCalendar.Next"/> and <see cref="IEconomicCalendar.Between"/>.</param>
public sealed record EconomicEvent(EconomicEventKind Kind, DateTimeOffset At, bool Unscheduled);
