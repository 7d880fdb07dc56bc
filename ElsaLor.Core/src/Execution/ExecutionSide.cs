namespace ElsaLor.Core.Execution;

/// <summary>
/// Side of an execution.
/// </summary>
public enum ExecutionSide
{
    /// <summary>
    /// Mirrors Side, but as a separate type used for executions rather than orders.
    /// </summary>
    Buy,
    Sell,
}
