namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>
/// Paper-account detection: paper accounts are prefixed <c>DU</c> or
/// <c>DF</c>.
/// </summary>
internal static class IbkrAccountKind
{
    /// <summary>
    /// Case is ignored, so "du123" counts as paper; a null identifier throws rather than returning
    /// false.
    /// </summary>
    public static bool IsPaper(string accountId) =>
        accountId.StartsWith("DU", StringComparison.OrdinalIgnoreCase) ||
        accountId.StartsWith("DF", StringComparison.OrdinalIgnoreCase);
}
