using System.Globalization;
using ElsaLor.Contracts;
using ElsaLor.Data.Common;
using ElsaLor.Options;

namespace ElsaLor.Data.ExtendedFeed;

public sealed class FeedOpenInterestSource(IFeedHttpClient client) : IOpenInterestSource
{
    public async Task<OpenInterestDay> LoadAsync(Root root, DateOnly date, CancellationToken ct)
    {
        // The root is asked under the symbol the service serves it with (see FeedRootMap).
        IReadOnlyList<FeedOpenInterestRow> rows;
        // The catches run in order. No data, a 472 or an unreadable 400, becomes an empty day
        // before that 400 could count as a refusal. A 404 is taken before the refusal range it
        // also falls in. A 408, a 429, or a 5xx still failing after the retries becomes a load
        // failure.
        try { rows = ReportedBeforeTheOpen(await client.GetOpenInterestAsync(FeedRootMap.WireSymbol(root), date, ct), date); }
        catch (FeedException ex) when (ex.IsNoData) { return OpenInterestDay.From(root, date, []); }
        // The service does not serve open interest at all.
        catch (FeedException ex) when (ex.StatusCode == 404) { throw new RunRefusedException("OpenInterestUnavailable", "This strategy declares open interest (DefineOptionData), and the market data service does not serve it yet. That is on the service side, not in the strategy: run the backtest again later. Only if it has to run now, remove DefineOptionData and the code that reads OpenInterest or calls GammaExposure."); }
        // A refusal repeats for every day of the run, so the run stops.
        catch (FeedException ex) when (IsRefusal(ex.StatusCode)) { throw new RunRefusedException("OpenInterestRequestRefused", ex.Message + " The same request goes out for every day of this run, so every day would be refused the same way and the run stops here. That is on the service side, not in the strategy, so changing the strategy will not help: run the backtest again later, and report it if it happens again."); }
        // Any other failure means the day's data could not be obtained.
        catch (FeedException ex) { throw new OpenInterestLoadException(ex.Message, ex); }
        // A response that could not be parsed or was stamped wrongly is reported as a load failure as well.
        catch (FormatException ex) { throw new OpenInterestLoadException("The market data service returned open interest EvdeVel could not read.", ex); }
        return OpenInterestDay.From(root, date, rows.Select(r => r.Figure));
    }

    /// <summary>
    /// A client error other than the request timeout (408) and the rate limit (429).
    /// </summary>
    private static bool IsRefusal(int status) => status is >= 400 and < 500 and not (408 or 429);

    /// <summary>
    /// Keeps the figures stamped before the 09:30 open on the requested date. A figure stamped on another
    /// date, or a non-empty answer with no figure before the open, is rejected.
    /// </summary>
    private static IReadOnlyList<FeedOpenInterestRow> ReportedBeforeTheOpen(IReadOnlyList<FeedOpenInterestRow> rows, DateOnly date)
    {
        var kept = new List<FeedOpenInterestRow>(rows.Count);
        foreach (var row in rows)
        {
            // One figure on another date rejects the whole answer, even if the others fit.
            if (DateOnly.FromDateTime(row.Timestamp) != date)
                throw Stamped(row, date, "not on that date");
            // The comparison is strict, so a figure stamped exactly 09:30:00 is dropped. The
            // stamp's own clock time is compared, with no time zone conversion.
            if (TimeOnly.FromDateTime(row.Timestamp) < Open)
                kept.Add(row);
        }
        // An empty answer passes and gives an empty day. Only a non-empty answer with nothing kept
        // is rejected.
        if (rows.Count > 0 && kept.Count == 0)
            throw Stamped(rows[0], date, $"and so is every one of the {rows.Count} figures: none is before 09:30 ET");
        return kept;
    }

    /// <summary>Names the figure, the date the request asked for and the stamp that was offered.</summary>
    private static FormatException Stamped(FeedOpenInterestRow row, DateOnly date, string why) =>
        new(string.Create(CultureInfo.InvariantCulture,
            $"Open interest for {row.Figure.Expiry:yyyy-MM-dd} {row.Figure.Strike} {row.Figure.Right} asked for {date:yyyy-MM-dd} is " +
            $"stamped {row.Timestamp:yyyy-MM-dd HH:mm:ss}, {why}."));

    private static readonly TimeOnly Open = new(9, 30);
}
