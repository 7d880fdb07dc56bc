using System.Net.Http;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Data.TimescaleDb;
using ElsaLor.Data.TimescaleDb.Npgsql;
using ElsaLor.Options;

namespace ElsaLor.Cli.Backtest;

/// <summary>The kind of market-data store a run replays from, as the run file names it.</summary>
public enum MarketDataSourceKind
{
    /// <summary>The local TimescaleDB option-data store.</summary>
    Standard,

    /// <summary>The extended tick feed.</summary>
    Extended
}

/// <summary>Parses and names a <see cref="MarketDataSourceKind"/> as the run file spells it.</summary>
public static class MarketDataSourceKindParser
{
    /// <summary>Parses a source name; <exception cref="ArgumentException"/> when the name is unknown.</summary>
    public static MarketDataSourceKind Parse(string text) => text.ToLowerInvariant() switch
    {
        "standard" => MarketDataSourceKind.Standard,
        "extended" => MarketDataSourceKind.Extended,
        _ => throw new ArgumentException(
            $"Unknown market data source '{text}'. Expected 'standard' or 'extended'.")
    };

    /// <summary>The source kind's lowercase run-file name (round-trips <see cref="Parse"/>).</summary>
    public static string ToSpecName(MarketDataSourceKind kind) => kind switch
    {
        MarketDataSourceKind.Standard => "standard",
        MarketDataSourceKind.Extended => "extended",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown market data source.")
    };
}

/// <summary>
/// Opens a run's entire market-data request — option chain and quotes, underlying bars, open interest — against
/// the kind of store that kind names. Standard composes <see cref="TimescaleOptionDataSourceFactory"/> over a
/// TimescaleDB connection; Extended composes a <see cref="FeedSymbolCatalogSource"/> and a
/// <see cref="FeedTickSource"/> over one feed client.
/// </summary>
public static class MarketDataSourceFactory
{
    /// <summary>
    /// Builds the <see cref="GridOptionDataSource"/> for the run's request. The caller owns the returned
    /// <see cref="IDisposable"/> and disposes it after the run — for Standard it is the connection pool, for
    /// Extended the HTTP client. <paramref name="feed"/> is required when <paramref name="kind"/> is
    /// Extended and ignored when Standard. <paramref name="cancellationToken"/> bounds the Extended catalog load.
    /// </summary>
    public static async Task<(GridOptionDataSource DataSource, IDisposable Disposable)> CreateAsync(
        MarketDataSourceKind kind,
        TimescaleDataSourceOptions dsOptions,
        FeedSource feed,
        IExchangeCalendar calendar,
        BacktestScope scope,
        IStrategyLogger log,
        CancellationToken cancellationToken = default)
    {
        switch (kind)
        {
            case MarketDataSourceKind.Standard:
            {
                // The feed argument is not read on this path. The Npgsql data source is handed
                // back as the disposable, so its pool lives until the caller disposes it after the
                // run.
                var (dataSource, npgsqlDataSource) = TimescaleOptionDataSourceFactory.Create(
                    dsOptions, calendar, scope.Envelope, scope.Band, scope.RunStart, scope.RunEnd, log);
                return (dataSource, npgsqlDataSource);
            }
            case MarketDataSourceKind.Extended:
            {
                // This check runs before the HttpClient is created, so a missing feed
                // configuration throws with nothing to release.
                if (feed.Options is null)
                    throw new ArgumentException(
                        "feedOptions is required when the market data source is 'extended'.", nameof(feed));
                // The 10-minute timeout is the connect-to-last-byte bound: a large-band chunk download can
                // outrun the 100s default.
                var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                // Any step from here to the return can throw, including a cancelled catalog load.
                try
                {
                    var client = new FeedHttpClient(http, feed.Options, log);
                    var catalogSource = new FeedSymbolCatalogSource(
                        client, dsOptions.Underlying, dsOptions.ExpiryRangeStart, dsOptions.ExpiryRangeEnd, log);
                    // The whole symbol catalog is walked once, up front. A download failure or
                    // cancellation therefore surfaces before any data source exists.
                    var catalog = await catalogSource.LoadAsync(cancellationToken);
                    var tickSource = new FeedTickSource(client, catalog, dsOptions.Underlying, log);
                    // Cleaning is copied from the scope onto the stream scope. The open-interest
                    // source is null unless the run's option-data spec asks for open interest.
                    var dataSource = new GridOptionDataSource(
                        new PreloadedCatalogSource(catalog), tickSource, calendar,
                        new OptionStreamScope(scope.Envelope, scope.Band, scope.RunStart, scope.RunEnd,
                            dsOptions.Underlying) { Cleaning = scope.Cleaning },
                        log, openInterestSource: OpenInterestSourceFor(scope.OptionData, client));
                    // The caller gets only the HttpClient to dispose. The feed client, catalog
                    // source and tick source were all built over it.
                    return (dataSource, http);
                }
                catch
                {
                    http.Dispose(); // nothing downstream owns it yet — this is the only release path on failure
                    throw;
                }
            }
            default:
                // This is reached only for a value outside the enum's members, such as an integer
                // cast to the enum.
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unhandled market data source.");
        }
    }

    /// <summary>
    /// Null when the run's stream does not request open interest — the Greeks-only default must not walk
    /// the roster for a number nothing asked for.
    /// </summary>
    internal static IOpenInterestSource? OpenInterestSourceFor(
        OptionDataSpec optionData, IFeedHttpClient client) =>
        optionData.Has(OptionData.OpenInterest) ? new FeedOpenInterestSource(client) : null;

    // A ready catalog handed to GridOptionDataSource (which takes a catalog *source* per range): the pre-walk
    // already downloaded it, so the replay's own load returns the same instance — no second walk.
    private sealed class PreloadedCatalogSource : ISymbolCatalogSource
    {
        private readonly SymbolCatalog _catalog;

        public PreloadedCatalogSource(SymbolCatalog catalog) => _catalog = catalog;

        /// <summary>
        /// The token is ignored and the task is already complete. Every call returns the same
        /// catalog instance.
        /// </summary>
        public Task<SymbolCatalog> LoadAsync(CancellationToken ct) => Task.FromResult(_catalog);
    }
}
