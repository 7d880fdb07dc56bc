namespace ElsaLor.Core.Calendars;

/// <summary>
/// The parsed, governed event set a calendar answers from: the event list, ordered by At, plus the per-kind through-dates and an optional from-date.
/// </summary>
public sealed class EconomicEventSet
{
    public EconomicEventSet(IEnumerable<EconomicEvent> events, IReadOnlyDictionary<EconomicEventKind, DateOnly> knownThrough, DateOnly? knownFrom = null)
    {
        // Events are sorted once here, so readers can rely on order by At; ties keep their input
        // order.
        Events = events.OrderBy(e => e.At).ToList();
        // The dictionary is kept as given, so a caller who mutates it afterwards changes what this
        // set reports.
        KnownThrough = knownThrough;
        KnownFrom = knownFrom;
    }

    public IReadOnlyList<EconomicEvent> Events { get; }

    /// <summary>The latest date the data covers for each governed kind.</summary>
    public IReadOnlyDictionary<EconomicEventKind, DateOnly> KnownThrough { get; }

    // The earliest date the data covers, when one was given.
    public DateOnly? KnownFrom { get; }
}
