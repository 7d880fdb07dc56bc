namespace ElsaLor.Data.ExtendedFeed;

/// <summary>Which listed expirations a history day is read from, for a target number of calendar days.</summary>
internal static class HistoryExpiry
{
    /// <summary>
    /// The expiration on the target when one is listed there; else the last one after the day and
    /// before the target with the first one after it; else none, when no pair brackets the target.
    /// </summary>
    internal static IReadOnlyList<DateOnly> BracketingTarget(IReadOnlyList<DateOnly> listed, DateOnly day, int targetDays)
    {
        var target = day.AddDays(targetDays);
        if (listed.Contains(target))
            return [target];
        var near = listed.Where(e => e > day && e < target).Max(e => (DateOnly?)e);
        var next = listed.Where(e => e > target).Min(e => (DateOnly?)e);
        return near is { } n && next is { } x ? [n, x] : [];
    }

    /// <summary>
    /// The expirations whose minute bodies can supply the day's underlying prices, nearest first:
    /// those listed from the day itself up to the target.
    /// </summary>
    internal static IReadOnlyList<DateOnly> BarCandidates(IReadOnlyList<DateOnly> listed, DateOnly day, int targetDays) =>
        [.. listed.Where(e => e >= day && e <= day.AddDays(targetDays)).Order()];
}
