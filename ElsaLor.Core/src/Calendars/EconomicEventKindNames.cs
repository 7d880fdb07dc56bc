namespace ElsaLor.Core.Calendars;

/// <summary>
/// The calendar's spellings, in one place: the wire form a file or a reply uses, and the term a log line names to a person.
/// </summary>
public static class EconomicEventKindNames
{
    // Throws for a value the enum never had: a wire form the caller cannot name is a defect, not an empty answer.
    public static string Wire(EconomicEventKind kind) => kind switch
    {
        EconomicEventKind.Fomc => "fomc",
        EconomicEventKind.Cpi => "cpi",
        EconomicEventKind.Nfp => "nfp",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "FOMC", " fomc" or null all return false.
    /// </summary>
    public static bool TryParse(string? wire, out EconomicEventKind kind)
    {
        // Accepts only the three spellings Wire produces, so a Wire result always parses back to
        // the same kind.
        switch (wire)
        {
            case "fomc":
                kind = EconomicEventKind.Fomc;
                return true;
            case "cpi":
                kind = EconomicEventKind.Cpi;
                return true;
            case "nfp":
                kind = EconomicEventKind.Nfp;
                return true;
            default:
                // On failure the out value is still Fomc, so callers must check the return value
                // before using it.
                kind = EconomicEventKind.Fomc;
                return false;
        }
    }

    // The acronym as people read it in a log line or a desk message, in the same set the wire form names.
    public static string Display(EconomicEventKind kind) => kind switch
    {
        EconomicEventKind.Fomc => "FOMC",
        EconomicEventKind.Cpi => "CPI",
        EconomicEventKind.Nfp => "NFP",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
