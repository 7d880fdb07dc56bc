namespace ElsaLor.Core.Orders;

/// <summary>What the caller asked the order flow to do to the order the refusal names.</summary>
public enum RefusedAction
{
    /// <summary>The caller attempted to modify the order.</summary>
    Modify,

    /// <summary>The caller attempted to cancel the order.</summary>
    Cancel,
}
