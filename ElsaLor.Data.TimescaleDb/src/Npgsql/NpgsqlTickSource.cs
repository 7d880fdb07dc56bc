/*
 * Reads ticks with three queries, each converting its bounds to UTC and mapping rows with
 * TickRowMapper. One streams many symbols in time order over a window open at the start and closed
 * at the end. The other two share SingleAsync to fetch either the first tick in a window or the
 * last tick before a time.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;

namespace ElsaLor.Data.TimescaleDb.Npgsql;

/// <summary>
/// Streams option ticks from the timescale hypertable. Catalog symbol ids go
/// straight into ticks.symbol_id.
/// </summary>
public sealed class NpgsqlTickSource(global::Npgsql.NpgsqlDataSource db) : ITickSource
{
    // `timestamp` is a keyword, so the column name is quoted.
    private const string Columns = "\"timestamp\", symbol_id, last_price, bid_price, bid_size, ask_price, ask_size, delta, gamma, vega, theta, rho, iv";

    /// <inheritdoc />
    public async IAsyncEnumerable<TickRow> StreamAsync(
        IReadOnlyCollection<int> symbolIds, DateTimeOffset fromExclusive, DateTimeOffset toInclusive,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // An empty id set gives an empty stream without touching the database.
        if (symbolIds.Count == 0) yield break;

        // The window excludes fromExclusive and includes toInclusive, so consecutive calls whose
        // bounds meet at t return a tick at t exactly once.
        var sql = $"""
            SELECT {Columns} FROM ticks
            WHERE symbol_id = ANY($1) AND "timestamp" > $2 AND "timestamp" <= $3
            ORDER BY "timestamp" ASC
            """;

        await using var cmd = db.CreateCommand(sql);
        cmd.Parameters.AddWithValue(symbolIds.ToArray());
        cmd.Parameters.AddWithValue(fromExclusive.UtcDateTime);
        cmd.Parameters.AddWithValue(toInclusive.UtcDateTime);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Rows are yielded as they are read, so the command and reader stay open until the caller
        // finishes or disposes the enumeration.
        while (await reader.ReadAsync(ct))
            yield return TickRowMapper.ReadTick(reader);
    }

    /// <inheritdoc />
    public Task<TickRow?> FirstAtOrAfterAsync(
        int symbolId, DateTimeOffset atOrAfter, DateTimeOffset before, CancellationToken ct)
    {
        // This window is the other way round: atOrAfter is inclusive and before is exclusive.
        var sql = $"""
            SELECT {Columns} FROM ticks
            WHERE symbol_id = $1 AND "timestamp" >= $2 AND "timestamp" < $3
            ORDER BY "timestamp" ASC LIMIT 1
            """;
        return SingleAsync(sql, symbolId, atOrAfter, before, ct);
    }

    /// <inheritdoc />
    public Task<TickRow?> LastBeforeAsync(int symbolId, DateTimeOffset before, CancellationToken ct)
    {
        var sql = $"""
            SELECT {Columns} FROM ticks
            WHERE symbol_id = $1 AND "timestamp" < $2
            ORDER BY "timestamp" DESC LIMIT 1
            """;
        // Passing null binds only two parameters, matching $1 and $2 in this query.
        return SingleAsync(sql, symbolId, before, null, ct);
    }

    private async Task<TickRow?> SingleAsync(
        string sql, int symbolId, DateTimeOffset bound, DateTimeOffset? upperBound, CancellationToken ct)
    {
        await using var cmd = db.CreateCommand(sql);
        cmd.Parameters.AddWithValue(symbolId);
        cmd.Parameters.AddWithValue(bound.UtcDateTime);
        if (upperBound is { } upper)
            cmd.Parameters.AddWithValue(upper.UtcDateTime);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read, since each query has LIMIT 1, and no row gives null.
        return await reader.ReadAsync(ct) ? TickRowMapper.ReadTick(reader) : null;
    }
}
