/*
 * Checks entry conditions without throwing. A block walks its conditions in order, and each
 * condition checks its operator and then passes its two operands a path extended by .left or
 * .right. Every error lands in the shared list under a path like entry.when.all[2].left.
 */
using System.Collections.Generic;

namespace ElsaLor.Strategies.Generic;

/// <summary>One boolean test: left-operator-right at the current bar.</summary>
public sealed record Condition
{
    public required Operand Left { get; init; }
    public required string Op { get; init; }
    public required Operand Right { get; init; }

    public void Validate(string path, List<string> errors)
    {
        if (!ConditionOps.IsValid(Op))
            errors.Add($"{path}.op: '{Op}' is invalid (expected above, below, crossesAbove or crossesBelow).");
        Left.Validate($"{path}.left", errors);
        Right.Validate($"{path}.right", errors);
    }
}

/// <summary>Conditions AND'd together — the value of an entry's <c>when</c>.</summary>
public sealed record ConditionBlock
{
    public required IReadOnlyList<Condition> All { get; init; }

    public void Validate(string path, List<string> errors)
    {
        if (All is null || All.Count == 0)
        {
            errors.Add($"{path}.all: list at least one condition.");
            // Returning here keeps a null list from being indexed below.
            return;
        }
        for (var i = 0; i < All.Count; i++)
            All[i].Validate($"{path}.all[{i}]", errors);
    }
}
