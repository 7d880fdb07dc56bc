/*
 * Loads the symbol catalog in one query: the underlying's index row plus the option rows whose
 * root and UTC expiration date match the options. Each row is mapped by TickRowMapper, and the
 * rows are wrapped with the underlying in a SymbolCatalog.
 */
using System.Linq;
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;

namespace ElsaLor.Data.TimescaleDb.Npgsql;

/// <summary>
/// Reads the SymbolCatalog from a Npgsql data source — the underlying index symbol plus
/// every option of the configured roots whose expiration date falls in the configured range.
/// </summary>
public sealed class NpgsqlSymbolCatalogSource(global::Npgsql.NpgsqlDataSource db, TimescaleDataSourceOptions options) : ISymbolCatalogSource
{
    /// <summary>
    /// Option rows are matched by dropping the last 15 characters of the name and comparing the
    /// rest against the root array, and BETWEEN keeps both ends of the expiry range.
    /// </summary>
    private const string Sql = """
        SELECT id, name, type::text, (expiration AT TIME ZONE 'UTC')::date, "right"::text, strike
        FROM symbols
        WHERE (type = 'index' AND name = $1 AND exchange = $2)
           OR (type = 'option'
               AND left(name, char_length(name) - 15) = ANY($3)
               AND (expiration AT TIME ZONE 'UTC')::date BETWEEN $4 AND $5)
        """;

    /// <summary>
    /// The order must follow $1 to $5 because the values are bound positionally; roots are
    /// normalized through OccRoot.StoredRoot into an array for ANY.
    /// </summary>
    internal static object[] Parameters(TimescaleDataSourceOptions options) =>
        [options.Underlying.Symbol, options.Underlying.CatalogExchange,
            options.Underlying.Roots.Select(OccRoot.StoredRoot).ToArray(),
            options.ExpiryRangeStart, options.ExpiryRangeEnd];

    /// <inheritdoc />
    public async Task<SymbolCatalog> LoadAsync(CancellationToken ct)
    {
        await using var cmd = db.CreateCommand(Sql);
        foreach (var param in Parameters(options)) cmd.Parameters.AddWithValue(param);
        var rows = new List<SymbolRow>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(TickRowMapper.ReadSymbol(reader));
        return new SymbolCatalog(rows, options.Underlying);
    }
}
