using Microsoft.Extensions.Configuration;
using ElsaLor.Backtesting;
using ElsaLor.Cli.Configuration;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Contracts;
using ElsaLor.Data.TimescaleDb;
using ElsaLor.Options;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// Maps a backtest run-spec and the values a strategy declares in its
/// <see cref="OptionSelector"/> into the data-load options. The spec supplies the run
/// window and the connection string. Root selection and expiry reach come from the
/// strategy's universe. Pure function; no I/O.
/// </summary>
public static class BacktestComposer
{
    /// <summary>
    /// Extra days past the longest DTE, so expiries just beyond the universe's reach are still
    /// loaded.
    /// </summary>
    private const int ExpiryBufferDays = 7;

    /// <summary>
    /// Root selection is the <see cref="OptionSelector.RootFilter"/>, applied to the
    /// resolved underlying, which supplies the per-root metadata. Expiries are loaded
    /// over the run window, extended by the universe's max DTE plus a 7-day buffer.
    /// </summary>
    /// <param name="spec">The parsed run-spec.</param>
    /// <param name="connectionString">The resolved TimescaleDB connection string.</param>
    /// <param name="universe">The strategy's declared option universe (selector truth).</param>
    public static TimescaleDataSourceOptions BuildDataSourceOptions(
        BacktestSpec spec, string connectionString,
        OptionSelector universe)
    {
        // This throws RunRefusedException when an explicit descriptor lacks a universe root. No
        // options are built in that case.
        OptionUnderlying under = ResolveUnderlying(spec, universe);
        return new TimescaleDataSourceOptions
        {
            ConnectionString = connectionString,
            // The chain is built over the universe's own roots from the underlying
            // descriptor: per-root metadata comes from there, root SELECTION from here.
            Underlying = under with { Roots = [.. universe.RootFilter] },
            ExpiryRangeStart = spec.StartDate,
            ExpiryRangeEnd = spec.EndDate.AddDays(universe.MaxDaysToExpiry + ExpiryBufferDays),
        };
    }

    /// <summary>
    /// Which chain the run resolves through. When omitted, the descriptor is inferred
    /// from the chosen roots. An explicit descriptor must cover every universe root.
    /// </summary>
    private static OptionUnderlying ResolveUnderlying(BacktestSpec spec, OptionSelector universe)
    {
        OptionUnderlying? underlying = spec.Underlying;
        if (underlying is null)
            return OptionUnderlying.ForRoots(universe.RootFilter);

        // This is a set difference, so duplicate universe roots are reported once. An empty
        // universe never refuses.
        Root[] uncovered = [.. universe.RootFilter.Except(underlying.Roots)];
        if (uncovered.Length > 0)
            throw new RunRefusedException(
                "UniverseRootOutsideUnderlying",
                $"Universe root(s) [{string.Join(", ", uncovered)}] are not carried by the underlying " +
                $"'{underlying.Symbol}' (which has [{string.Join(", ", underlying.Roots)}]). " +
                "Widen backtest.data.underlying.roots, or drop them from the strategy's universe.");

        // The full descriptor is returned. Narrowing the roots to the universe happens in the
        // caller.
        return underlying;
    }
}

/// <summary>
/// The market-data connection of a run: the database connection string, the feed URL
/// and the resolved VIX source.
/// </summary>
public sealed record MarketDataConnection(
    string ConnectionString, string? FeedUrl, ElsaLor.Cli.Configuration.VixSourceKind VixSource);

/// <summary>The HTTP-service feed source: the options for <see cref="ExtendedFeedDataSource"/>.</summary>
public sealed record FeedSource(FeedOptions? Options);
