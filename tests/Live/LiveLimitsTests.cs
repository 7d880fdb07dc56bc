/*
 * Checks that LiveEngine enforces LiveLimits before an order reaches the broker.
 */
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Live;
using ElsaLor.Options;

namespace ElsaLor.Tests.Live;

public class LiveLimitsTests
{
    [Fact]
    public void The_engine_refuses_an_order_past_the_contracts_per_leg_and_sends_one_at_it()
    {
        var call = new OptionContract(Root.SPXW, new DateOnly(2024, 6, 21), 5400m, Right.Call);
        var broker = new Broker();
        // MaxContractsPerLeg is 2, with no cap on open contracts.
        var engine = new LiveEngine(null!, broker, null!, NullStrategyLogger.Instance, 100_000m,
            new LiveEngineHooks { Limits = new LiveLimits(1_000m, MaxContractsPerLeg: 2, MaxOpenContracts: null) });

        // Three contracts on one leg exceed the cap of two, so Submit throws and the broker sees
        // nothing. Two, exactly at the cap, go through below.
        Assert.Throws<LiveLimitBreachedException>(() => engine.Submit(Order.Create([new OrderLeg(call, Side.Sell, 3)], -4m)));
        Assert.Empty(broker.Submitted);

        engine.Submit(Order.Create([new OrderLeg(call, Side.Sell, 2)], -4m));
        Assert.Single(broker.Submitted);
    }
}
