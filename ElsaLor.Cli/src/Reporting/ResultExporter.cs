/*
 * Turns a BacktestResult into five CSV files and an indented camel-case summary.json in one
 * directory. Write flattens equity points, daily totals, trades, positions and fills into row
 * DTOs. It hands each list, with a header and a line formatter, to WriteCsv, then embeds the same
 * lists in the summary. Numbers are formatted with the invariant culture so output does not depend
 * on the machine's locale.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ElsaLor.Backtesting.Results;
using ElsaLor.Contracts;

namespace ElsaLor.Cli.Reporting;

/// <summary>
/// Writes engine-native tabular results to CSV files. Engine records are repackaged into
/// flat DTOs with primitive components so files stay machine-readable without the CLI
/// knowing engine structure at the CSV layer.
/// </summary>
public static class ResultExporter
{
    /// <summary>
    /// Keeps decimal separators as dots, since a comma decimal would split one value across two CSV
    /// columns.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Unlike JsonDefaults.CamelCase, indents the output so summary.json reads easily.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static void Write(string outputDir, BacktestResult r)
    {
        // Creates any missing directories and leaves an existing one as is; the file writes below
        // overwrite earlier exports.
        Directory.CreateDirectory(outputDir);

        var equity = r.EquityCurve.Select(p => new EquityRowDto(p.Time.ToString("o"), p.Equity)).ToList();
        var daily = r.DailyBreakdown.Select(d => new DailyRowDto(d.Date.ToString("yyyy-MM-dd"), d.Pnl)).ToList();

        // Symbols are trimmed because they go into unquoted CSV fields.
        var trades = r.Trades.Select(t => new TradeRowDto(
                t.Instrument.Symbol.Trim(),
                t.OpenTime.ToString("o"),
                t.CloseTime.ToString("o"),
                t.Quantity,
                t.GrossPnl,
                t.Commission,
                t.RealizedPnl))
            .ToList();

        // A multi-leg position joins its trimmed leg symbols with semicolons to fit one CSV
        // column, and Legs keeps the count beside it.
        var positions = r.Positions
            .Select(p => new PositionRowDto(
                string.Join(";", p.Legs.Select(l => l.Instrument.Symbol.Trim())),
                p.Legs.Count,
                p.OpenTime.ToString("o"),
                p.CloseTime.ToString("o"),
                p.GrossPnl,
                p.Commission,
                p.RealizedPnl))
            .ToList();

        var fills = r.Fills
            .Select(f => new FillRowDto(
                f.OrderId.ToString(),
                f.Time.ToString("o"),
                f.NetPrice,
                f.Commission,
                LegsString(f.Legs)))
            .ToList();

        // Money columns round to two decimals with F2, so 1234.567 becomes 1234.57; summary.json
        // keeps the unrounded values from the same rows.
        WriteCsv(Path.Combine(outputDir, "equity.csv"), "Time,Equity",
            equity, e => $"{e.Time},{e.Equity.ToString("F2", Inv)}");
        WriteCsv(Path.Combine(outputDir, "daily.csv"), "Date,Pnl",
            daily, d => $"{d.Date},{d.Pnl.ToString("F2", Inv)}");
        // Quantity uses default invariant formatting, not F2, so whole quantities are written
        // without decimals.
        WriteCsv(Path.Combine(outputDir, "trades.csv"), "Instrument,OpenTime,CloseTime,Quantity,GrossPnl,Commission,RealizedPnl",
            trades, t => $"{t.Instrument},{t.OpenTime},{t.CloseTime},{t.Quantity.ToString(Inv)},{t.GrossPnl.ToString("F2", Inv)},{t.Commission.ToString("F2", Inv)},{t.RealizedPnl.ToString("F2", Inv)}");
        WriteCsv(Path.Combine(outputDir, "positions.csv"), "Instruments,Legs,OpenTime,CloseTime,GrossPnl,Commission,RealizedPnl",
            positions, p => $"{p.Instruments},{p.Legs.ToString(Inv)},{p.OpenTime},{p.CloseTime},{p.GrossPnl.ToString("F2", Inv)},{p.Commission.ToString("F2", Inv)},{p.RealizedPnl.ToString("F2", Inv)}");
        WriteCsv(Path.Combine(outputDir, "fills.csv"), "OrderId,Time,NetPrice,Commission,Legs",
            fills, f => $"{f.OrderId},{f.Time},{f.NetPrice.ToString("F2", Inv)},{f.Commission.ToString("F2", Inv)},{f.Legs}");

        var summary = new SummaryDto(
            r.StartingCapital, r.EndingEquity, r.TotalPnl, r.MaxDrawdown,
            r.Sharpe, r.Sortino, r.WinRate,
            ElsaLor.Contracts.ProfitFactorSentinel.Encode(r.ProfitFactor),
            r.TradeCount,
            r.TotalReturn, r.Cagr, r.Calmar, r.Exposure, r.Expectancy,
            r.AverageWin, r.AverageLoss, r.LargestWin, r.LargestLoss,
            r.PeakMargin, r.AverageMargin, r.MarginUtilization,
            r.RejectedOrders, r.MarginDaysSkipped,
            r.CapitalRaisedFrom, equity, daily, trades, positions, fills);
        File.WriteAllText(Path.Combine(outputDir, "summary.json"),
            JsonSerializer.Serialize(summary, Json));
    }

    private static string LegsString(IReadOnlyList<Core.Orders.LegFill> legs)
        => string.Join(";", legs.Select(l => $"{l.Instrument.Symbol.Trim()}:{l.SignedQuantity.ToString(Inv)}@{l.Price.ToString("F2", Inv)}"));

    /// <summary>
    /// Builds the whole file in memory and writes it in one call, replacing any existing file; an
    /// empty row list still produces a header-only file.
    /// </summary>
    private static void WriteCsv<T>(string path, string header,
        IReadOnlyList<T> rows, Func<T, string> line)
    {
        var sb = new StringBuilder();
        sb.AppendLine(header);
        foreach (var row in rows) sb.AppendLine(line(row));
        File.WriteAllText(path, sb.ToString());
    }
}
