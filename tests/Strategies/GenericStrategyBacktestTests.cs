/*
 * Each test builds a put vertical from JSON config with PutVertical, varying only its legs, sizing
 * and exits. It then replays one session through OptionDay.RunAsync and checks the fills' times,
 * strikes and signed quantities.
 */
using System.Text.Json;
using ElsaLor.Options;
using ElsaLor.Strategies.Generic;

namespace ElsaLor.Tests.Strategies;

public class GenericStrategyBacktestTests
{
    /// <summary>
    /// These default legs are spliced into the group's legs array. The short put is chosen by delta
    /// and the long put by a wing offset from it.
    /// </summary>
    const string DeltaShortTenPointWing = """
        { "side": "sell", "right": "put", "select": { "by": "delta", "target": -0.3 } },
        { "side": "buy", "right": "put", "select": { "by": "wing", "offsetPoints": [-10] } }
        """;

    /// <summary>
    /// A put vertical sold at 10:00 ET, by default its short leg at -0.3 delta and its long 10 points
    /// below, with <paramref name="sizingAndExits"/> ending its group.
    /// </summary>
    static GenericStrategy PutVertical(string sizingAndExits, string legs = DeltaShortTenPointWing) => new(GenericStrategyConfig.FromJson(JsonDocument.Parse($$"""
        {
          "universe": { "roots": ["SPXW"], "dteMin": 0, "dteMax": 7 },
          "band": { "aroundSpotPct": 2 },
          "entry": { "mode": "schedule", "timesEt": ["10:00"] },
          "groups": [ {
            "legs": [ {{legs}} ],
            "entryLimit": { "kind": "natural", "minCredit": 0.5 },
            {{sizingAndExits}}
          } ]
        }
        """).RootElement));

    [Fact]
    public async Task A_schedule_entry_opens_its_vertical_at_the_set_time()
    {
        var strategy = PutVertical(""" "sizing": { "mode": "fixed", "contracts": 2 } """);

        var result = await OptionDay.RunAsync(strategy);

        // The band is a fraction of spot: 2 percent of 5250 either side.
        Assert.Equal(0.02m, strategy.DefineBand(strategy.DefineUniverse()).SpotPct);
        var fill = Assert.Single(result.Fills);
        // The window runs from 10:00 to 10:01 inclusive, so a fill on the minute after the
        // scheduled entry still passes.
        Assert.InRange(fill.Time, OptionDay.At(10, 0), OptionDay.At(10, 1));
        // Order sorts the tuples by strike first, so the bought 5220 wing (+2) comes before the
        // sold 5230 short (-2).
        Assert.Equal([(5220m, 2), (5230m, -2)],
            fill.Legs.Select(l => (((OptionContract)l.Instrument).Strike, l.SignedQuantity)).Order());
    }

    [Fact]
    public async Task A_premium_spread_buys_a_wing_for_every_short_it_sells()
    {
        // Only a sell leg of quantity 2 is configured; the premiumSpread selection must add the
        // matching long wing by itself.
        var strategy = PutVertical(""" "sizing": { "mode": "fixed", "contracts": 1 } """, """
            { "side": "sell", "right": "put", "quantity": 2,
              "select": { "by": "premiumSpread", "min": 0.5, "max": 5, "maxWidth": 10, "pick": { "key": "credit" } } }
            """);

        var fill = Assert.Single((await OptionDay.RunAsync(strategy)).Fills);

        // Sorting puts the short quantity (-2) ahead of the long (+2), so the assertion holds
        // whatever order the legs were filled in.
        Assert.Equal([-2, 2], fill.Legs.Select(l => l.SignedQuantity).Order());
    }

    [Fact]
    public async Task The_credit_stop_closes_the_position_when_the_mark_reaches_it_before_the_time_exit()
    {
        var strategy = PutVertical("""
            "sizing": { "mode": "fixed", "contracts": 1 },
            "stopLoss": { "kind": "stop", "multiple": 0.5 },
            "timeExit": { "kind": "closeAt", "et": "10:08" }
            """);

        // At 10:05 spot falls to 5230, and the 5230/5220 spread's mark rises from 1.34 to 2.21, past its
        // 1.34 + 0.5 x 1.34 trigger.
        var result = await OptionDay.RunAsync(strategy, time => time < OptionDay.At(10, 5) ? OptionDay.Spot : 5230m);

        // There are exactly two fills: entry at 10:01 and the stop at 10:05. The 10:08 time exit
        // never fills because the position is already closed.
        Assert.Equal([OptionDay.At(10, 1), OptionDay.At(10, 5)], result.Fills.Select(f => f.Time));
    }
}
