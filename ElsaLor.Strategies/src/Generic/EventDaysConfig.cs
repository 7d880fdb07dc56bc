using System.Collections.Generic;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Gates a strategy on today's MacroPulse event days: <c>skip</c> does not
/// trade when a gated event is scheduled, <c>only</c> trades only on event
/// days. <c>kinds</c> optionally narrows which event kinds count.
/// </summary>
public sealed record EventDaysConfig
{
    /// <summary>
    /// Must be exactly "skip" or "only". EntryConfig.ValidateEventDays enforces this with a
    /// case-sensitive check.
    /// </summary>
    public required string Mode { get; init; }
    public required IReadOnlyList<string> Kinds { get; init; }
}
