namespace ElsaLor.Core.Calendars;

/// <summary>
/// Thrown when a calendar is asked about a date its data cannot answer: a question beyond the data is a gap to name rather than an empty day to believe.
/// </summary>
public sealed class EconomicCalendarCoverageException : InvalidOperationException
{
    /// <summary>
    /// Leaves the from-date unset, so the message can only speak of the data's end or its absence.
    /// </summary>
    public EconomicCalendarCoverageException(EconomicEventKind kind, DateOnly? knownThrough, DateOnly asked) : this(kind, knownThrough, asked, null) { }

    /// <summary>
    /// Any of the dates may be null; the message is built from the same values the properties
    /// expose.
    /// </summary>
    public EconomicCalendarCoverageException(EconomicEventKind kind, DateOnly? knownThrough, DateOnly asked, DateOnly? knownFrom) : base(BuildMessage(kind, knownThrough, asked, knownFrom))
    {
        Kind = kind;
        KnownThrough = knownThrough;
        Asked = asked;
        KnownFrom = knownFrom;
    }

    public EconomicEventKind Kind { get; }

    public DateOnly? KnownThrough { get; }

    public DateOnly Asked { get; }

    public DateOnly? KnownFrom { get; }

    // True when the calendar has nothing to say this early rather than nothing to say this late, so a caller who only ever looks forward can know the question was about the past.
    public bool BeforeKnownFrom => KnownFrom is { } f && Asked < f;

    /// <summary>
    /// A null through-date means the kind has no dates at all, not that its coverage is open-ended.
    /// </summary>
    private static string BuildMessage(EconomicEventKind kind, DateOnly? knownThrough, DateOnly asked, DateOnly? knownFrom)
    {
        // A date before the data's start is named as such, whatever the end of the data.
        if (knownFrom is { } f && asked < f)
        {
            return $"The event calendar is known only from {f:yyyy-MM-dd}, so it cannot answer for {asked:yyyy-MM-dd}.";
        }

        // Display throws for a kind outside the enum, so an undefined kind fails here rather than
        // in the message.
        var name = EconomicEventKindNames.Display(kind);
        return knownThrough is { } k
            ? $"The event calendar for {name} is known only through {k:yyyy-MM-dd}, so it cannot answer for {asked:yyyy-MM-dd}."
            : $"The event calendar has no {name} dates at all, so it cannot answer for {asked:yyyy-MM-dd}.";
    }
}
