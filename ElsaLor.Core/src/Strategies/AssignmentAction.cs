namespace ElsaLor.Core.Strategies;

/// <summary>
/// Reaction to an early assignment.
/// </summary>
public enum AssignmentAction
{
    /// <summary>
    /// Reactions to an EarlyAssignment, such as those AssignEarly returns.
    /// </summary>
    Liquidate,

    HaltAndFlatten
}
