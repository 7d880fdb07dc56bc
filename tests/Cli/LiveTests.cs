/*
 * Runs whole live sessions through CliApp.RunAsync. Each test writes its spec to a temporary file,
 * starts the run through LiveRun, sends control commands as JSON lines and waits for event types
 * or log patterns, then stops the run and checks its exit code. The constructor starts a gateway
 * server on a free port and points the broker-settings environment variable at it with a fixed
 * client id; Dispose stops the server. LiveRun pumps every stdout line into a channel, so Next can
 * scan events in arrival order while Seen keeps all of them for later checks.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ElsaLor.Cli;
using ElsaLor.Core.Calendars;
using ElsaLor.Options;
using TwsGateway;

namespace ElsaLor.Tests.Cli;

/// <summary>
/// Live runs through CliApp against the gateway stand-in, with the spec in a file, the control
/// lines written to a stdin pipe and the events read from a stdout pipe as the run goes.
/// </summary>
public sealed class LiveTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own server on a fresh port, so the constructor rewrites the
    /// variable for every test.
    /// </summary>
    readonly GatewayServer _gateway = new(CaptureHost.FreePort());

    public LiveTests()
    {
        _gateway.Start();
        // Only these tests read the variable, and the tests of one class run one at a time.
        Environment.SetEnvironmentVariable("ELSALOR_BROKER_SETTINGS", $$"""{"port":{{_gateway.Port}},"clientId":7}""");
    }

    public void Dispose() => _gateway.Dispose();

    /// <summary>
    /// The default live block is a paper broker with no approval; tests pass their own block for
    /// approval or a live environment.
    /// </summary>
    static string Spec(string strategy, string live = """{ "broker": { "type": "ibkr", "environment": "paper" } }""") =>
        $$"""{ "mode": "live", "strategy": {{strategy}}, "live": {{live}} }""";

    const string Manual = """{ "type": "manual", "settings": { "roots": ["SPXW"] } }""";

    /// <summary>One put of the nearest trading day after today, at the strike nearest spot.</summary>
    static string Submit(JsonElement snapshot, decimal netLimit)
    {
        IExchangeCalendar calendar = new UsCboeOptionsCalendar();
        var expiry = calendar.LastExpirySettledBy(calendar.TradingDayOf(DateTimeOffset.UtcNow)).AddDays(1);
        var strike = Math.Round(snapshot.GetProperty("spot").GetDecimal() / 5) * 5;
        return $$"""{"cmd":"submitOrder","legs":[{"root":"SPXW","expiry":"{{expiry:yyyy-MM-dd}}","strike":{{strike}},"right":"Put","signedQuantity":1}],"orderType":"Limit","tif":"Day","netLimit":{{netLimit}}}""";
    }

    /// <summary>
    /// True when the snapshot's orders array holds this id; it is used to wait for an order to
    /// appear and then disappear.
    /// </summary>
    static bool Lists(JsonElement snapshot, string orderId) =>
        snapshot.GetProperty("orders").EnumerateArray().Any(o => o.GetProperty("orderId").GetString() == orderId);

    [Fact]
    public async Task A_manual_run_places_an_order_that_fills_and_cancels_a_resting_one()
    {
        await using var run = new LiveRun(Spec(Manual));
        var snapshot = await run.Next("snapshot");

        // The 0.05 limit gives the order that rests, and its id is read from the log; the later
        // order at a 1000 limit is the one that fills.
        run.Send(Submit(snapshot, 0.05m));
        var resting = await run.Logged(@"manual: submitted .* as (\S+)");
        // Waiting for a snapshot that lists the id, then one that no longer does, confirms
        // placement and cancellation before the test moves on.
        await run.Next("snapshot", s => Lists(s, resting));
        run.Send($$"""{"cmd":"cancelOrder","orderId":"{{resting}}"}""");
        await run.Next("snapshot", s => !Lists(s, resting));
        run.Send(Submit(snapshot, 1000m));
        // Next throws away events of other types, so these two waits must follow the order in
        // which execution and fill arrive.
        var execution = await run.Next("execution");
        var fill = await run.Next("fill");
        run.Send("""{"cmd":"stop"}""");
        await run.Next("result");

        // The fill belongs to the second order, not the cancelled one.
        Assert.Equal(execution.GetProperty("orderId").GetString(), fill.GetProperty("orderId").GetString());
        Assert.NotEqual(resting, fill.GetProperty("orderId").GetString());
        Assert.Equal(1, fill.GetProperty("legs")[0].GetProperty("signedQuantity").GetInt32());
        Assert.Equal(0, await run.Exit);
    }

    [Fact]
    public async Task StopAndFlatten_closes_the_open_position_before_the_result()
    {
        await using var run = new LiveRun(Spec(Manual));
        run.Send(Submit(await run.Next("snapshot"), 1000m));
        await run.Next("fill");

        run.Send("""{"cmd":"stopAndFlatten"}""");
        // The flattening fill must come before the result; events between them are skipped.
        var close = await run.Next("fill");
        var result = await run.Next("result");

        // The close sells the one contract, the opening and closing fills count as one trade, and
        // the last snapshot seen holds no positions.
        Assert.Equal(-1, close.GetProperty("legs")[0].GetProperty("signedQuantity").GetInt32());
        Assert.Equal(1, result.GetProperty("summary").GetProperty("tradeCount").GetInt32());
        Assert.Empty(run.Seen.Last(e => e.GetProperty("type").GetString() == "snapshot").GetProperty("positions").EnumerateArray());
        Assert.Equal(0, await run.Exit);
    }

    /// <summary>A put spread the generic strategy asks to sell as soon as it sees spot, held for approval.</summary>
    const string Generic = """
        { "type": "generic", "settings": {
          "universe": { "roots": ["SPXW"], "dteMin": 1, "dteMax": 7 },
          "band": { "aroundSpotPct": 3 },
          "entry": { "mode": "signal", "window": { "fromEt": "00:00", "toEt": "23:59" }, "maxPerDay": 1,
            "when": { "all": [ { "left": { "src": "spot" }, "op": "above", "right": { "src": "const", "value": 0 } } ] } },
          "groups": [ {
            "legs": [
              { "side": "sell", "right": "put", "select": { "by": "delta", "target": -0.3 } },
              { "side": "buy", "right": "put", "select": { "by": "wing", "offsetPoints": [-25, -30] } } ],
            "entryLimit": { "kind": "natural", "minCredit": 0.5 },
            "sizing": { "mode": "fixed", "contracts": 1 } } ] } }
        """;

    /// <summary>
    /// With an approval block the run holds the generic strategy's order for the operator.
    /// </summary>
    const string WithApproval = """{ "broker": { "type": "ibkr", "environment": "paper" }, "approval": { "timeoutSeconds": 120 } }""";

    [Fact]
    public async Task The_operators_approval_sends_the_held_order()
    {
        await using var run = new LiveRun(Spec(Generic, WithApproval));
        // The id from the request is sent back in the answer.
        var id = (await run.Next("approvalRequested")).GetProperty("approvalId").GetString();

        run.Send($$"""{"cmd":"approvalAnswer","approvalId":"{{id}}","decision":"approve"}""");
        // Resolution must come before the sent event.
        var resolved = await run.Next("approvalResolved");
        await run.Next("approvalSent");
        run.Send("""{"cmd":"stop"}""");
        await run.Next("result");

        Assert.Equal((id, "approved"), (resolved.GetProperty("approvalId").GetString(), resolved.GetProperty("outcome").GetString()));
        Assert.Equal(0, await run.Exit);
    }

    [Fact]
    public async Task An_answer_to_an_unknown_prompt_is_answered_on_stderr_and_the_run_goes_on()
    {
        await using var run = new LiveRun(Spec(Generic, WithApproval));
        await run.Next("approvalRequested");

        // A fresh GUID never matches the pending approval, so the answer is only logged as
        // ignored; the approvalQuotes event that follows shows the run went on.
        run.Send($$"""{"cmd":"approvalAnswer","approvalId":"{{Guid.NewGuid()}}","decision":"approve"}""");
        await run.Logged("ignoring approvalAnswer: no approval .* was asked");
        await run.Next("approvalQuotes");
        run.Send("""{"cmd":"stop"}""");
        await run.Next("result");

        Assert.Equal(0, await run.Exit);
    }

    /// <summary>
    /// The type parameter lets a test vary the spelling of the strategy type.
    /// </summary>
    static string Diagnostics(string type = "brokerdiag") => $$"""{ "type": "{{type}}", "settings": { "roots": ["SPXW"], "phaseTimeoutSeconds": 10 } }""";

    [Fact]
    public async Task Brokerdiag_on_paper_reaches_its_report()
    {
        await using var run = new LiveRun(Spec(Diagnostics()));

        // The pattern accepts any number passed or skipped, but zero failed.
        await run.Logged(@"--- \d+ passed, 0 failed, \d+ skipped ---");
        run.Send("""{"cmd":"stop"}""");
        await run.Next("result");

        Assert.Matches(@"PASS  fill\.closeAll", run.Log);
        Assert.Equal(0, await run.Exit);
    }

    /// <summary>
    /// The padded, mixed-case spelling must be refused just like the plain one.
    /// </summary>
    [Theory]
    [InlineData("brokerdiag")]
    [InlineData(" BrokerDiag ")]
    public async Task Brokerdiag_is_refused_against_a_live_account(string type)
    {
        // Even with a loss limit and approval set, a live environment must end in an error naming
        // PAPER and exit code 2.
        const string live = """
            { "broker": { "type": "ibkr", "environment": "live" }, "limits": { "accountDailyLoss": 1000 }, "approval": { "timeoutSeconds": 60 } }
            """;
        await using var run = new LiveRun(Spec(Diagnostics(type), live));

        var error = await run.Next("error");

        Assert.Contains("PAPER", error.GetProperty("error").GetString());
        Assert.Equal(2, await run.Exit);
    }

    /// <summary>One run of CliApp with its spec in a file and its stdin and stdout as pipes.</summary>
    sealed class LiveRun : IAsyncDisposable
    {
        /// <summary>
        /// Bound limits each wait for one event or log line; the whole run has its own 180-second
        /// limit.
        /// </summary>
        static readonly TimeSpan Bound = TimeSpan.FromSeconds(120);
        readonly string _spec = Path.GetTempFileName();
        /// <summary>
        /// The test keeps the server ends, writing to stdin and reading stdout; the client ends are
        /// handed to the run.
        /// </summary>
        readonly AnonymousPipeServerStream _stdin = new(PipeDirection.Out), _stdout = new(PipeDirection.In);
        readonly StreamWriter _control;
        /// <summary>
        /// The channel is unbounded, so the pump never blocks; a null item marks the end of stdout.
        /// </summary>
        readonly Channel<string?> _events = Channel.CreateUnbounded<string?>();
        readonly StringWriter _text = new();
        readonly TextWriter _log;

        public LiveRun(string spec)
        {
            File.WriteAllText(_spec, spec);
            // The run writes to stderr from more than one thread while Log reads it, so writes go
            // through a synchronized wrapper and Log locks that same wrapper.
            _log = TextWriter.Synchronized(_text);
            // AutoFlush sends each control line to the run as soon as it is written.
            _control = new StreamWriter(_stdin) { AutoFlush = true };
            // Every line is taken off the pipe as it comes, so the run never waits on a full pipe.
            _ = Task.Run(async () =>
            {
                // ReadLineAsync returns null once the run's stdout is closed, which ends the loop.
                using var events = new StreamReader(_stdout);
                while (await events.ReadLineAsync() is { } line) _events.Writer.TryWrite(line);
                _events.Writer.TryWrite(null);
            });
            var stdin = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, _stdin.ClientSafePipeHandle));
            var stdout = new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, _stdout.ClientSafePipeHandle)) { AutoFlush = true };
            // await using closes the run's stdout when RunAsync returns, which lets the pump post
            // its null end marker; after 180 seconds the task fails with a TimeoutException.
            Exit = Task.Run(async () =>
            {
                await using (stdout)
                    return await CliApp.RunAsync(["--config", _spec], stdin, stdout, _log);
            }).WaitAsync(TimeSpan.FromSeconds(180));
        }

        public Task<int> Exit { get; }

        public List<JsonElement> Seen { get; } = [];

        public string Log { get { lock (_log) return _text.ToString(); } }

        /// <summary>
        /// Each call writes one control command as a single line.
        /// </summary>
        public void Send(string line) => _control.WriteLine(line);

        /// <summary>Reads events until one of the type (and match) arrives.</summary>
        public async Task<JsonElement> Next(string type, Func<JsonElement, bool>? match = null)
        {
            while (true)
            {
                // A null line means stdout has closed, so the awaited type will never arrive.
                var line = await _events.Reader.ReadAsync().AsTask().WaitAsync(Bound)
                    ?? throw new InvalidOperationException($"The run ended before a {type} event. Log:\n{Log}");
                // Every parsed event goes into Seen, whether it matches or not.
                var e = JsonDocument.Parse(line).RootElement;
                Seen.Add(e);
                if (e.GetProperty("type").GetString() == type && (match?.Invoke(e) ?? true))
                    return e;
            }
        }

        /// <summary>Waits for a log line matching the pattern; gives its first group.</summary>
        public async Task<string> Logged(string pattern)
        {
            // Polls the log every 100 ms; the delay throws once Bound runs out.
            using var timeout = new CancellationTokenSource(Bound);
            Match m;
            while (!(m = Regex.Match(Log, pattern)).Success)
                await Task.Delay(100, timeout.Token);
            // Group 1 is empty when the pattern has no group.
            return m.Groups[1].Value;
        }

        public async ValueTask DisposeAsync()
        {
            // Closing stdin ends the control channel's input; the exit task is then awaited with
            // any error ignored, so teardown never throws before the spec file is deleted.
            await _stdin.DisposeAsync();
            try { await Exit; } catch { }
            File.Delete(_spec);
        }
    }
}
