namespace ElsaLor.Data.ExtendedFeed;

public sealed record FeedOptions
{
    /// <summary>Retry waits, in order, adding up to a little over ten minutes.</summary>
    private static readonly IReadOnlyList<TimeSpan> DefaultRetryDelays =
        Array.AsReadOnly(new[] { 1, 2, 5, 10, 20, 30, 60, 120, 120, 120, 120 }.Select(s => TimeSpan.FromSeconds(s)).ToArray());

    /// <summary>Retry waits after an unreadable stored record, in order, adding up to 128 seconds.</summary>
    private static readonly IReadOnlyList<TimeSpan> DefaultUnreadableRowRetryDelays =
        Array.AsReadOnly(new[] { 1, 2, 5, 10, 20, 30, 60 }.Select(s => TimeSpan.FromSeconds(s)).ToArray());

    public required Uri BaseUrl { get; init; }
    /// <summary>
    /// Sizes the client's semaphore, so it must be at least 1.
    /// </summary>
    public int MaxConcurrency { get; init; } = 4;

    /// <summary>
    /// How long to wait between attempts after a transient failure, in order; one entry is one retry.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = DefaultRetryDelays;

    /// <summary>
    /// How long to wait between attempts after a 400 caused by an unreadable stored record, in order;
    /// one entry is one retry.
    /// </summary>
    public IReadOnlyList<TimeSpan> UnreadableRowRetryDelays { get; init; } = DefaultUnreadableRowRetryDelays;
}
