using System.Globalization;
using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;

namespace ElsaLor.Cli.Input;

/// <summary>
/// Builds the engine's <see cref="EconomicEventSet"/> from the wire payload. Unknown kind names
/// are skipped rather than failing the run, so a calendar that grows a kind does not break an
/// older binary's parse. Malformed dates throw: a bad date makes the coverage horizon wrong.
/// </summary>
public static class EconomicEventSetMapper
{
    public static EconomicEventSet ToSet(EconomicEventsPayload payload)
    {
        var events = new List<EconomicEvent>();
        foreach (var wire in payload.Events)
        {
            // A kind this build does not know is skipped rather than failing the run.
            if (!EconomicEventKindNames.TryParse(wire.Kind, out var kind)) continue;
            // Events keep their payload order. No sorting or deduplication happens here.
            events.Add(new EconomicEvent(kind, wire.At, wire.Unscheduled));
        }

        var knownThrough = new Dictionary<EconomicEventKind, DateOnly>();
        foreach (var (name, date) in payload.KnownThrough)
        {
            // Unparseable kind matches nothing, same as the event loop above.
            if (!EconomicEventKindNames.TryParse(name, out var kind)) continue;
            // If a kind name appears twice, or two names parse to the same kind, the last date
            // wins.
            knownThrough[kind] = Date(date, $"economicEvents.knownThrough.{name}");
        }

        // A missing knownFrom stays null, but one that is present and malformed throws.
        DateOnly? knownFrom = payload.KnownFrom is null
            ? null
            : Date(payload.KnownFrom, "economicEvents.knownFrom");

        return new EconomicEventSet(events, knownThrough, knownFrom);
    }

    private static DateOnly Date(string text, string path)
    {
        // Exact ISO date format only. Values like "2024-1-5" or ones carrying a time are rejected
        // with the JSON path in the message.
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            throw new ArgumentException($"{path} '{text}' is not a yyyy-MM-dd date.");
        return date;
    }
}
