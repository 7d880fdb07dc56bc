namespace ElsaLor.Core.Orders;

/// <summary>
/// Order side.
/// </summary>
public enum Side
{
    /// <summary>
    /// Order side. ExecutionSide is a separate type for executions.
    /// </summary>
    Buy,
    Sell,
}
