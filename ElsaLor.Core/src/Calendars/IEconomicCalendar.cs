namespace ElsaLor.Core.Calendars;

/// <summary>
/// The governed economic event calendar. A date question is answered from the calendar as it stands, never inferred from ordinary price motion.
/// </summary>
public interface IEconomicCalendar
{
    /// <summary>Whether <paramref name="date"/> carries any of the requested <paramref name="kinds"/>: a FOMC decision day, a CPI print day, an NFP day.</summary>
    bool IsEventDay(DateOnly date, params EconomicEventKind[] kinds);

    /// <summary>Every governed event recorded on a date, every kind the calendar holds for it.</summary>
    IReadOnlyList<EconomicEvent> On(DateOnly date);

    /// <summary>The earliest event of any of the requested <paramref name="kinds"/> still ahead on the pinned calendar. Null when no such event lies ahead.</summary>
    EconomicEvent? Next(params EconomicEventKind[] kinds);

    /// <summary>Every governed pinned-calendar event inside the interval <paramref name="from"/>..<paramref name="to"/>.</summary>
    IReadOnlyList<EconomicEvent> Between(DateTimeOffset from, DateTimeOffset to);

    /// <summary>The latest date this calendar's data covers for <paramref name="kind"/>, or null when it holds nothing for that kind.</summary>
    DateOnly? KnownThrough(EconomicEventKind kind);

    /// <summary>The earliest date this calendar's data covers, or null when it does not say.</summary>
    DateOnly? KnownFrom { get; }
}
