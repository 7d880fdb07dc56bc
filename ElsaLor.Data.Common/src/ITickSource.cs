using ElsaLor.Data.Common.Rows;

namespace ElsaLor.Data.Common;

/// <summary>
/// Stored ticks by catalog symbol id.
/// </summary>
public interface ITickSource
{
    /// <summary>The symbols' ticks after <paramref name="fromExclusive"/> through <paramref name="toInclusive"/>,
    /// ordered by timestamp.</summary>
    IAsyncEnumerable<TickRow> StreamAsync(IReadOnlyCollection<int> symbolIds, DateTimeOffset fromExclusive,
        DateTimeOffset toInclusive, CancellationToken ct);

    /// <summary>The symbol's first tick at or after <paramref name="atOrAfter"/> and before <paramref name="before"/>,
    /// or null.</summary>
    Task<TickRow?> FirstAtOrAfterAsync(int symbolId, DateTimeOffset atOrAfter, DateTimeOffset before,
        CancellationToken ct);

    /// <summary>The symbol's last tick before <paramref name="before"/>, or null.</summary>
    Task<TickRow?> LastBeforeAsync(int symbolId, DateTimeOffset before, CancellationToken ct);
}
