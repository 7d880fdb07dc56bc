/*
 * Database-backed tests of the standard source. A three-day stream from
 * TimescaleOptionDataSourceFactory, with a one-DTE call band, is compared slice by slice against
 * raw rows read through the same NpgsqlDataSource. Two more tests check that the symbol catalog
 * refuses a missing index row, read from the database, and a duplicated one, built in memory.
 * DatabaseFact skips a test when ELSALOR_TIMESCALE_DB is empty or unset.
 */
using ElsaLor.Core.MarketData;
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Data.TimescaleDb;
using ElsaLor.Data.TimescaleDb.Npgsql;
using ElsaLor.Options;

namespace ElsaLor.Tests.Data;

/// <summary>A fact that reads the database ELSALOR_TIMESCALE_DB names, holding schema.sql and
/// examples/seed.sql (.ci/run starts one); skipped where the variable is not set.</summary>
public sealed class DatabaseFactAttribute : FactAttribute
{
    public DatabaseFactAttribute()
    {
        if (string.IsNullOrWhiteSpace(StandardSourceTests.Db))
            Skip = "ELSALOR_TIMESCALE_DB is not set (.ci/run sets it).";
    }
}

public class StandardSourceTests
{
    internal static readonly string? Db = Environment.GetEnvironmentVariable("ELSALOR_TIMESCALE_DB");

    private static readonly DateOnly First = new(2025, 3, 11), Last = new(2025, 3, 13);

    /// <summary>
    /// The expiry range runs from the first day to 14 days after the last, covering the
    /// DteBetween(0, 14) envelope on every day.
    /// </summary>
    private static TimescaleDataSourceOptions Options(OptionUnderlying underlying) => new()
    {
        ConnectionString = Db!, Underlying = underlying, ExpiryRangeStart = First, ExpiryRangeEnd = Last.AddDays(14),
    };

    [DatabaseFact]
    public async Task The_seeded_days_stream_the_selected_contracts_with_the_seeded_spot_and_quotes()
    {
        var envelope = OptionSelector.All.Roots(Root.SPXW).DteBetween(0, 14);
        // The factory hands back the NpgsqlDataSource it opened as well; the test uses it for its
        // raw query and disposes it when the test ends.
        var (source, db) = TimescaleOptionDataSourceFactory.Create(Options(OptionUnderlying.Spx),
            new UsCboeOptionsCalendar(), envelope, envelope.Dte(1).ForRight(Right.Call), First, Last);
        await using var _ = db;

        // What the seed holds, by timestamp and symbol name: the index's last, each option's bid and ask.
        var seeded = new Dictionary<(DateTimeOffset, string), (double? Last, double? Bid, double? Ask)>();
        // Every tick row goes into a dictionary keyed by timestamp and symbol name; a later row
        // with the same key overwrites an earlier one.
        await using (var cmd = db.CreateCommand("""
            SELECT t."timestamp", s.name, t.last_price, t.bid_price, t.ask_price
            FROM ticks t JOIN symbols s ON s.id = t.symbol_id
            """))
        await using (var reader = await cmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                seeded[(reader.GetFieldValue<DateTimeOffset>(0), reader.GetString(1))] = (
                    reader.IsDBNull(2) ? null : reader.GetDouble(2),
                    reader.IsDBNull(3) ? null : reader.GetDouble(3),
                    reader.IsDBNull(4) ? null : reader.GetDouble(4));

        var eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
        var slices = new List<MarketSlice<OptionMarket>>();
        await foreach (var slice in source.StreamAsync()) slices.Add(slice);

        // Slices are grouped by their New York calendar date, so each trading day forms one group.
        var byDay = slices.GroupBy(s => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(s.Timestamp, eastern).DateTime)).ToList();
        Assert.Equal([First, First.AddDays(1), Last], byDay.Select(d => d.Key));
        foreach (var day in byDay)
        {
            // A minute a tick from 09:30 to 16:00, the last one the day's closing snapshot.
            Assert.Equal(391, day.Count());
            // Distinct and Order give [false, true] exactly when a day has both ordinary slices
            // and a closing snapshot.
            Assert.Equal([false, true], day.Select(s => s.ClosingSnapshot).Distinct().Order());
            Assert.True(day.Last().ClosingSnapshot);
            // Dte(1) calls: the next day's expiry, every seeded strike, no puts.
            Assert.Equal([5550m, 5575m, 5600m, 5625m, 5650m],
                day.SelectMany(s => s.Market.Chain.Quotes).Select(q => q.Strike).Distinct().Order());
            foreach (var slice in day)
            {
                // The spot is the SPX row's last price, converted from the double column with
                // PriceConversion.ToPrice, as the source's value must be.
                Assert.Equal(PriceConversion.ToPrice(seeded[(slice.Timestamp, "SPX")].Last), slice.Market.Underlying);
                // The closing snapshot shows each contract's quote of the minute before.
                var quotedAt = slice.ClosingSnapshot ? slice.Timestamp.AddMinutes(-1) : slice.Timestamp;
                Assert.Equal(5, slice.Market.Chain.Quotes.Count);
                foreach (var quote in slice.Market.Chain.Quotes)
                {
                    Assert.Equal((Root.SPXW, day.Key.AddDays(1), Right.Call), (quote.Contract.Root, quote.Expiry, quote.Right));
                    // Quotes are matched to seeded rows by the contract's compact OCC symbol, the
                    // form held in symbols.name.
                    var row = seeded[(quotedAt, OccSymbol.Compact(quote.Contract))];
                    Assert.Equal((PriceConversion.ToPrice(row.Bid), PriceConversion.ToPrice(row.Ask)), (quote.Bid, quote.Ask));
                }
            }
        }
    }

    [DatabaseFact]
    public async Task A_catalog_without_its_index_row_is_refused()
    {
        // The seed holds SPX only, so XSP's catalog finds options of no root and no index row.
        await using var db = global::Npgsql.NpgsqlDataSource.Create(Db!);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new NpgsqlSymbolCatalogSource(db, Options(OptionUnderlying.Xsp)).LoadAsync(CancellationToken.None));
        Assert.Equal("No index symbol found in the catalog.", refused.Message);
    }

    [Fact]
    public void A_catalog_with_two_index_rows_is_refused()
    {
        // SymbolCatalog checks its rows without a database, so this is a plain Fact; the two rows
        // share the name SPX, one typed Index and one Underlying.
        var refused = Assert.Throws<InvalidOperationException>(() => new SymbolCatalog(
            [new SymbolRow(1, "SPX", SymbolType.Index), new SymbolRow(2, "SPX", SymbolType.Underlying)], OptionUnderlying.Spx));
        Assert.Equal("Duplicate index symbol: ids 1 and 2. Expected exactly one.", refused.Message);
    }
}
