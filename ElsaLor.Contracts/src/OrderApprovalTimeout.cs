namespace ElsaLor.Contracts;

/// <summary>
/// How long a presented pass waits on the user's approval, and the bounds that hold.
/// </summary>
public static class OrderApprovalTimeout
{
    /// <summary>
    /// Default must stay within MinSeconds..MaxSeconds when the bounds change.
    /// </summary>
    public const int DefaultSeconds = 60;
    public const int MinSeconds = 10;
    public const int MaxSeconds = 300;
}
