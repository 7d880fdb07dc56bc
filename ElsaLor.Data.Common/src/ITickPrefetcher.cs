using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>
/// Requests tick data for a day's series ahead of the moment it is needed.
/// </summary>
public interface ITickPrefetcher
{
    /// <summary>
    /// How many weekdays ahead of a decision day a prefetch for that day should be posted.
    /// Zero means decision day only; one means decision day plus one business day, and so on.
    /// </summary>
    int DaysAhead { get; }

    /// <summary>
    /// Posts a request and returns without waiting; series pairs each root with one expiry to fetch
    /// for the day.
    /// </summary>
    void Prefetch(DateOnly day, IReadOnlyCollection<(Root Root, DateOnly Expiry)> series);
}
