namespace ElsaLor.Core.Calendars;

/// <summary>
/// The governed events: the recurring, pre-announced, high-impact macro risk points a policy rule cares about, maintained as exact known dates by <see cref="IEconomicCalendar"/>.
/// </summary>
public enum EconomicEventKind
{
    // The Federal Open Market Committee statement day.
    Fomc,

    // The consumer price index and non-farm payrolls releases.
    Cpi,
    /// <summary>
    /// Each member has matching cases in Wire, TryParse and Display; a new kind needs all three.
    /// </summary>
    Nfp,
}
