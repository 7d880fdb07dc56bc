/*
 * Checks that LiveEngine faults a run when the broker reports a position that the run did not
 * open.
 */
using ElsaLor.Backtesting;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Live;
using ElsaLor.Options;

namespace ElsaLor.Tests.Live;

public class LiveEngineTests
{
    /// <summary>
    /// A strategy that does nothing, so the run itself holds no positions.
    /// </summary>
    sealed class Idle : StrategyBase<IStrategyContext>;

    [Fact]
    public async Task A_broker_position_the_run_cannot_explain_faults_the_run()
    {
        var call = new OptionContract(Root.SPXW, new DateOnly(2024, 6, 21), 5400m, Right.Call);
        // The broker reports one short call even though the run placed no orders.
        var broker = new Broker { Positions = new BrokerPositionSnapshot([new BrokerPosition(call, -1)], new Dictionary<IInstrument, decimal>()) };
        var market = new OptionMarket(new OptionChain(5350m, []), OptionUnderlying.Spx.Instrument);
        var data = new InMemoryMarketDataSource<OptionMarket>([new(new DateTimeOffset(2024, 6, 7, 11, 0, 0, TimeSpan.FromHours(-4)), market)]);
        var engine = new LiveEngine(data, broker, new UsCboeOptionsCalendar(), NullStrategyLogger.Instance, 100_000m);

        // The engine is also passed as the second argument. The run ends by throwing
        // InvalidOperationException.
        var fault = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunAsync(new Idle(), engine));

        Assert.Contains("no longer matches", fault.Message);
    }
}
