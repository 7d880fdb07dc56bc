using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// How a bundle strategy picks its entry instant each day. "schedule" fires at
/// fixed times; "signal" fires on the first bar inside a time window where the
/// conditions hold. <see cref="EventDaysConfig"/> gates either mode on today's
/// MacroPulse events.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "mode")]
[JsonDerivedType(typeof(ScheduleEntry), "schedule")]
[JsonDerivedType(typeof(SignalEntry), "signal")]
public abstract record EntryConfig
{
    /// <summary>Conditions over the session's indicator series; ANDed.</summary>
    public ConditionBlock When { get; init; }

    /// <summary>Macro-calendar gate: entry only on (or never on) event days.</summary>
    public EventDaysConfig EventDays { get; init; }

    /// <summary>
    /// Appends messages to errors instead of throwing, so every problem can be reported together.
    /// </summary>
    public abstract void Validate(List<string> errors);

    protected void ValidateWhen(List<string> errors)
    {
        // A null When is accepted here. SignalEntry adds its own requirement.
        When?.Validate("entry.when", errors);
    }

    protected void ValidateEventDays(List<string> errors)
    {
        if (EventDays is null) return;
        // This is an exact, case-sensitive match, unlike operand outputs. A null Mode also fails.
        if (EventDays.Mode is not ("skip" or "only"))
            errors.Add($"entry.eventDays.mode: must be 'skip' or 'only' (got '{EventDays.Mode}').");
        // Kinds are checked even when Mode is invalid, so both errors appear.
        GenericStrategyConfig.ValidateEventKinds(EventDays.Kinds, "entry.eventDays.kinds", errors);
    }
}
