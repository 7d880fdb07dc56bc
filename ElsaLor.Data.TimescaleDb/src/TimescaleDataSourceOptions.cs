using ElsaLor.Options;

namespace ElsaLor.Data.TimescaleDb;

/// <summary>
/// How to reach the timescale ticks hypertable plus the scope of ticks read from it.
/// </summary>
public sealed record TimescaleDataSourceOptions
{
    /// <summary>
    /// Npgsql connection string for the timescale cluster
    /// (e.g. <c>Host=...;Port=...;Username=...;Password=...;Database=...</c>).
    /// </summary>
    public required string ConnectionString { get; init; }

    /// <summary>
    /// Options underlying whose symbols and option ticks are read from the database — the
    /// underlying names its symbol, catalog exchange and option roots.
    /// </summary>
    public required OptionUnderlying Underlying { get; init; }

    /// <summary>
    /// First day of expirations to include (inclusive).
    /// </summary>
    public required DateOnly ExpiryRangeStart { get; init; }

    /// <summary>
    /// Last day of expirations to include (inclusive) — see <see cref="ExpiryRangeStart"/>.
    /// </summary>
    public required DateOnly ExpiryRangeEnd { get; init; }
}
