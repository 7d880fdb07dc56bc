/*
 * Runs CliApp.RunAsync in-process with a JSON run spec on stdin, parses stdout as one JSON event
 * per line, and checks the event stream, exit codes, written artifacts and error capture. Each
 * test instance starts its own FeedServer on a free port for the extended source. The standard
 * source needs the database that DatabaseFact names. Generic and CSharp build the specs, Run
 * executes them, and AssertWholeRun checks a full three-day generic run.
 */
using System.Text.Json;
using ElsaLor.Cli;
using ElsaLor.Cli.Observability;
using ElsaLor.Tests.Data;
using ExtendedFeed;

namespace ElsaLor.Tests.Cli;

/// <summary>The backtest and compile commands, run through CliApp as Main runs it.</summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// A FeedServer on a free loopback port, started in the constructor and disposed when the test
    /// ends.
    /// </summary>
    readonly FeedServer _feed = new(CaptureHost.FreePort());

    public CliTests() => _feed.Start();

    public void Dispose() => _feed.Dispose();

    /// <summary>A put spread sold at 10:00 ET and closed at 15:30 on 2025-03-11 to 13, on the given source.</summary>
    static string Generic(string source, string extra = "") => $$"""
        {
          "mode": "backtest",
          "strategy": { "type": "generic", "settings": {
            "universe": { "roots": ["SPXW"], "dteMin": 1, "dteMax": 7 },
            "band": { "aroundSpotPct": 3 },
            "entry": { "mode": "schedule", "timesEt": ["10:00"] },
            "groups": [ {
              "legs": [
                { "side": "sell", "right": "put", "select": { "by": "delta", "target": -0.3 } },
                { "side": "buy", "right": "put", "select": { "by": "wing", "offsetPoints": [-25, -30] } } ],
              "entryLimit": { "kind": "natural", "minCredit": 0.5 },
              "sizing": { "mode": "fixed", "contracts": 1 },
              "timeExit": { "kind": "closeAt", "et": "15:30" } } ] } },
          "backtest": { "start": "2025-03-11", "end": "2025-03-13", "marketDataSource": "{{source}}"{{extra}} }
        }
        """;

    /// <summary>
    /// stdout is split on '\n' with empty lines dropped, and each line is parsed as its own JSON
    /// document, so every non-empty stdout line must be a complete event; stderr comes back as
    /// plain log text.
    /// </summary>
    static async Task<(int Code, List<JsonElement> Events, string Log)> Run(string stdin, params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, new StringReader(stdin), stdout, stderr);
        var events = stdout.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
        return (code, events, stderr.ToString());
    }

    static string Type(JsonElement e) => e.GetProperty("type").GetString()!;

    /// <summary>Started, the days in order, the fills, the underlying, then the result whose P&L the fills add up to.</summary>
    static void AssertWholeRun(int code, List<JsonElement> events)
    {
        Assert.Equal(0, code);
        Assert.Equal("started", Type(events[0]));
        Assert.Equal(3, events[0].GetProperty("tradingDaysTotal").GetInt32());
        // Distinct keeps the order in which each kind first appears, so this also checks that
        // order.
        var kinds = events.Select(Type).Distinct().ToList();
        Assert.Equal(["started", "progress", "fill", "underlying", "result"], kinds);
        Assert.Equal([1, 2, 3], events.Where(e => Type(e) == "progress").Select(e => e.GetProperty("seq").GetInt32()));
        var fills = events.Where(e => Type(e) == "fill").ToList();
        // Six fills: one opening and one closing order on each of the three days.
        Assert.Equal(6, fills.Count);
        Assert.Equal(Enumerable.Range(0, 6), fills.Select(f => f.GetProperty("seq").GetInt32()));
        // Each fill adds −commission − Σ signedQuantity × price × multiplier. For example, one put
        // sold at 3.00 with multiplier 100 adds +300. Their sum must equal the reported total P&L.
        var cash = fills.Sum(f => -f.GetProperty("commission").GetDecimal() - f.GetProperty("legs").EnumerateArray().Sum(l =>
            l.GetProperty("signedQuantity").GetInt32() * l.GetProperty("price").GetDecimal() * l.GetProperty("multiplier").GetInt32()));
        var result = events[^1];
        Assert.Equal("ok", result.GetProperty("status").GetString());
        Assert.Equal(cash, result.GetProperty("summary").GetProperty("totalPnl").GetDecimal());
    }

    [DatabaseFact]
    public async Task A_generic_backtest_on_the_standard_source_streams_its_days_fills_and_a_result_matching_them()
    {
        var (code, events, _) = await Run(Generic("standard"));

        AssertWholeRun(code, events);
    }

    [Fact]
    public async Task A_generic_backtest_on_the_extended_source_reads_the_feed()
    {
        // --feed-url points the extended source at this instance's FeedServer.
        var (code, events, _) = await Run(Generic("extended"), "--feed-url", _feed.Url);

        AssertWholeRun(code, events);
    }

    /// <summary>
    /// Source compiled at run time, both as a csharp strategy and by the compile command. It
    /// declares three days of underlying bars and VIX plus open interest, and logs what it reads.
    /// </summary>
    const string Reader = """
        using System;
        using ElsaLor.Core.Strategies;
        using ElsaLor.Options;

        public sealed class Reader : OptionStrategyBase
        {
            public override OptionSelector DefineUniverse() => OptionSelector.All.Roots(Root.SPXW).DteBetween(1, 3);
            public override OptionSelector? DefineBand(OptionSelector universe) => universe.AroundSpot(0.01m);
            public override HistorySpec DefineHistory() => HistorySpec.Of(3, HistorySeries.UnderlyingBars | HistorySeries.Vix);
            public override OptionDataSpec DefineOptionData() => OptionDataSpec.Of(OptionData.OpenInterest);
            public override Cadence Cadence => Cadence.Every(TimeSpan.FromHours(1));
            public override void OnData(IOptionContext ctx) =>
                ctx.Log.Info($"read {ctx.History.Underlying.Count} bars, VIX {ctx.History.Vix[^1].Value}, open interest {ctx.Chain.Atm(Right.Put)?.OpenInterest}");
        }
        """;

    /// <summary>
    /// A one-day run on 2025-03-12 from the extended source with the given C# source as its
    /// strategy.
    /// </summary>
    static string CSharp(string source) => JsonSerializer.Serialize(new
    {
        mode = "backtest",
        strategy = new { type = "csharp", settings = new { source } },
        backtest = new { start = "2025-03-12", end = "2025-03-12", marketDataSource = "extended" },
    });

    [Fact]
    public async Task A_csharp_strategy_gets_the_history_VIX_and_open_interest_it_declares()
    {
        var (code, events, log) = await Run(CSharp(Reader), "--feed-url", _feed.Url);

        Assert.Equal(0, code);
        var kinds = events.Select(Type).ToList();
        // Every history event must come before the first progress event, and the last one must
        // report all of its days served.
        Assert.True(kinds.LastIndexOf("history") < kinds.IndexOf("progress"));
        var last = events.Last(e => Type(e) == "history");
        Assert.Equal(last.GetProperty("daysTotal").GetInt32(), last.GetProperty("daysServed").GetInt32());
        Assert.Equal("result", kinds[^1]);
        // With the hourly cadence the first callback comes at 09:30, and it sees the three bars
        // its HistorySpec declares.
        Assert.Matches(@"@2025-03-12T09:30:00 info: read 3 bars, VIX \d+\.\d+, open interest \d+", log);
    }

    [Fact]
    public async Task OutputDir_receives_the_csv_files_and_the_summary()
    {
        // A fresh, randomly named temporary directory, removed in the finally block whether the
        // run passes or fails.
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            var (code, events, _) = await Run(Generic("extended", $", \"outputDir\": {JsonSerializer.Serialize(dir)}"), "--feed-url", _feed.Url);

            Assert.Equal(0, code);
            Assert.Equal(dir, events[^1].GetProperty("artifactsDir").GetString());
            Assert.Equal(["daily.csv", "equity.csv", "fills.csv", "positions.csv", "summary.json", "trades.csv"],
                Directory.GetFiles(dir).Select(Path.GetFileName).Order());
            // A header line plus the six fills.
            Assert.Equal(7, File.ReadAllLines(Path.Combine(dir, "fills.csv")).Length);
            using var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "summary.json")));
            Assert.Equal(events[^1].GetProperty("summary").GetProperty("totalPnl").GetDecimal(),
                summary.RootElement.GetProperty("totalPnl").GetDecimal());
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Compile_answers_good_source_with_its_type()
    {
        // The compile command reads the strategy source itself from stdin and answers with the
        // compiled type's name.
        var good = await Run(Reader, "compile");

        Assert.Equal((0, true, "Reader"), (good.Code, good.Events[0].GetProperty("ok").GetBoolean(), good.Events[0].GetProperty("strategyType").GetString()));
    }

    [Fact]
    public async Task An_invalid_spec_ends_in_one_error_event_and_exit_code_2()
    {
        // Blanking the strategy type makes the spec invalid.
        var (code, events, _) = await Run(Generic("extended").Replace("\"generic\"", "\"\""));

        Assert.Equal(2, code);
        var error = Assert.Single(events);
        // Exit code 2, matched by the error event's code, with the cause naming ArgumentException.
        Assert.Equal(("error", 2, "System.ArgumentException"),
            (Type(error), error.GetProperty("code").GetInt32(), error.GetProperty("cause").GetString()));
    }

    [Fact]
    public async Task An_unexpected_failure_is_captured_to_the_error_tracking_host()
    {
        using var host = new CaptureHost();
        // CliProcess reads its environment through the dictionary's GetValueOrDefault instead of
        // the process environment, sending error reports to the CaptureHost.
        var env = new Dictionary<string, string> { ["ELSALOR_POSTHOG_KEY"] = "test-key", ["ELSALOR_POSTHOG_HOST"] = host.Url };
        // Points the standard source at a free port with a 2-second timeout, so the run fails
        // while connecting and the exception raised comes from Npgsql.
        var unreachable = $"Host=127.0.0.1;Port={CaptureHost.FreePort()};Username=nobody;Database=none;Timeout=2";
        var stdout = new StringWriter();

        var code = await CliProcess.RunAsync(env.GetValueOrDefault,
            () => CliApp.RunAsync(["--connection", unreachable], new StringReader(Generic("standard")), stdout, TextWriter.Null));

        // An unexpected failure exits with 1 and still writes an error event with code 1.
        Assert.Equal(1, code);
        Assert.Contains("\"code\":1", stdout.ToString());
        var body = Assert.Single(host.Bodies);
        Assert.Contains("$exception", body);
        Assert.Contains("Npgsql", body);
    }
}
