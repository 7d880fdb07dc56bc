/*
 * Validates a schedule-mode entry: every time must parse as HH:mm, and then the base record's when
 * and eventDays checks run.
 */
using System.Collections.Generic;

namespace ElsaLor.Strategies.Generic;

/// <summary>Fires at every <c>timesEt</c> over the configured days.</summary>
public sealed record ScheduleEntry : EntryConfig
{
    public required IReadOnlyList<string> TimesEt { get; init; }

    public override void Validate(List<string> errors)
    {
        if (TimesEt is null || TimesEt.Count == 0)
            errors.Add("entry.timesEt: list at least one time.");
        else
        {
            for (var i = 0; i < TimesEt.Count; i++)
                if (!GenericStrategyConfig.TryParseHhmm(TimesEt[i]))
                    errors.Add($"entry.timesEt[{i}]: '{TimesEt[i]}' is not a valid HH:mm time.");
        }
        // These run even after a time error, so one pass reports everything. A missing when is
        // simply skipped here, unlike in signal mode.
        ValidateWhen(errors);
        ValidateEventDays(errors);
    }
}
