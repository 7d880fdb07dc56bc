/*
 * Holds an entry time window as ET HH:mm strings and checks it, adding one message per problem to
 * the caller's error list instead of throwing.
 */
using System.Collections.Generic;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Generic;

/// <summary>Optional entry time gate, ET HH:mm.</summary>
public sealed record EntryWindow
{
    public required string FromEt { get; init; }
    public required string ToEt { get; init; }

    public void Validate(List<string> errors)
    {
        var fromOk = GenericStrategyConfig.TryParseHhmm(FromEt);
        var toOk = GenericStrategyConfig.TryParseHhmm(ToEt);
        if (!fromOk) errors.Add($"entry.window.fromEt: '{FromEt}' is not a valid HH:mm time.");
        if (!toOk) errors.Add($"entry.window.toEt: '{ToEt}' is not a valid HH:mm time.");
        // Ordinal string order matches clock order for zero-padded HH:mm, so '09:30' sorts before
        // '16:00'; an equal end time also fails.
        if (fromOk && toOk && string.CompareOrdinal(ToEt, FromEt) <= 0)
            errors.Add("entry.window.toEt: must be after 'fromEt'.");
    }
}
