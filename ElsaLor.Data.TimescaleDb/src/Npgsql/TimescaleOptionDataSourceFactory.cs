using Npgsql;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Options;

namespace ElsaLor.Data.TimescaleDb.Npgsql;

/// <summary>
/// Composition root for `GridOptionDataSource` over TimescaleDB. Builds the Npgsql
/// data source, the catalog + tick sources sharing it, and the wiring. Returns the
/// NODS so the caller owns it.
/// </summary>
public static class TimescaleOptionDataSourceFactory
{
    /// <summary>
    /// The caller disposes the returned NpgsqlDataSource after the grid source is done, since the
    /// catalog and tick sources both keep using it.
    /// </summary>
    public static (GridOptionDataSource Source, NpgsqlDataSource DataSource) Create(
        TimescaleDataSourceOptions options,
        IExchangeCalendar calendar,
        OptionSelector envelope,
        OptionSelector? band,
        DateOnly runStart,
        DateOnly runEnd,
        IStrategyLogger? log = null)
    {
        // One pool is shared by the catalog and tick reads instead of each opening its own.
        var npgsqlDataSource = NpgsqlDataSource.Create(options.ConnectionString);

        var catalog = new NpgsqlSymbolCatalogSource(npgsqlDataSource, options);
        var ticks = new NpgsqlTickSource(npgsqlDataSource);

        var source = new GridOptionDataSource(
            catalog,
            ticks,
            calendar,
            new OptionStreamScope(envelope, band, runStart, runEnd, options.Underlying),
            log);

        return (source, npgsqlDataSource);
    }
}
