using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// One group of legs with its own sizing, entry limit, exits and entry condition.
/// </summary>
public sealed record LegGroup
{
    /// <summary>Optional display name.</summary>
    public string? Name { get; init; }

    public Sizing? Sizing { get; init; }

    public required IReadOnlyList<Leg> Legs { get; init; }

    public required EntryLimit EntryLimit { get; init; }
    public StopConfig? StopLoss { get; init; }
    public ProfitTargetConfig? ProfitTarget { get; init; }
    public TimeExitConfig? TimeExit { get; init; }
    public EventExitConfig? EventExit { get; init; }

    /// <summary>The group's entry condition.</summary>
    public ConditionBlock? When { get; init; }

    /// <summary>Legs grouped by normalized right, in order of first appearance.</summary>
    public IReadOnlyList<LegSide> Sides()
    {
        // Records each right when first seen, since Dictionary enumeration order is not
        // guaranteed.
        var firstIndex = new List<string>();
        // Ordinal comparison fits because keys are already normalized; rights that normalize alike
        // share one side.
        var byRight = new Dictionary<string, List<Leg>>(StringComparer.Ordinal);
        foreach (var leg in Legs)
        {
            var right = GenericStrategyConfig.Normalized(leg.Right);
            // A new right gets its list and its place in first-seen order together.
            if (!byRight.TryGetValue(right, out var group)) { byRight[right] = group = []; firstIndex.Add(right); }
            group.Add(leg);
        }
        // Each side keeps its legs in input order; empty Legs gives an empty list.
        return [.. firstIndex.Select(r => new LegSide(r, byRight[r]))];
    }
}

/// <summary>
/// Per-group event exit: positions are flattened <c>MinutesBefore</c> minutes ahead of events
/// of the listed kinds.
/// </summary>
public sealed record EventExitConfig
{
    /// <summary>Event kinds to flatten before.</summary>
    public required IReadOnlyList<string> Kinds { get; init; }

    /// <summary>How many minutes ahead of the event's minute the flatten fires.</summary>
    public required int MinutesBefore { get; init; }
}
