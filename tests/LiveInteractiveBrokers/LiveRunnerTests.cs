/*
 * Points a paper-mode live run at a local gateway server whose login reports a real account, and
 * checks that the run is refused with cause PaperAccountIsReal before any event reaches the sink.
 */
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;
using ElsaLor.Live;
using ElsaLor.Live.InteractiveBrokers.Execution;
using ElsaLor.Strategies.Diagnostics;
using TwsGateway;

namespace ElsaLor.Tests.LiveInteractiveBrokers;

public class LiveRunnerTests
{
    sealed class Events : IRunEventSink
    {
        public List<object> Written { get; } = [];
        public void Write(object evt) => Written.Add(evt);
    }

    [Fact]
    public async Task A_paper_run_logged_in_to_a_real_account_is_refused_before_it_trades()
    {
        // Port 0 lets the server choose its own port, which the options then read back from
        // gateway.Port.
        using var gateway = new GatewayServer(0, "U1234567");
        gateway.Start();
        var options = new LiveEngineOptions(BrokerEnvironment.Paper, $$"""{"port":{{gateway.Port}},"clientId":7}""", "brokerdiag");
        var events = new Events();

        // The 30-second limit turns a hung run into a test failure.
        var refusal = await Assert.ThrowsAsync<RunRefusedException>(() => new IbkrLiveBrokerRunner()
            .RunAsync(new BrokerDiagnostics(), options, events, NullStrategyLogger.Instance, CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("PaperAccountIsReal", refusal.Cause);
        Assert.Empty(events.Written);
    }
}
