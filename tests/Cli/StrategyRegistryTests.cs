/*
 * Parses a live manual-trading spec that names only XSP and checks that the ManualTrading strategy
 * StrategyRegistry builds from it filters its universe to that single root.
 */
using ElsaLor.Cli;
using ElsaLor.Cli.Input;
using ElsaLor.Options;
using ElsaLor.Strategies.Diagnostics;

namespace ElsaLor.Tests.Cli;

public class StrategyRegistryTests
{
    [Fact]
    public void The_roots_a_manual_spec_names_replace_the_default_roots()
    {
        var spec = RunSpecReader.ParseJson("""
            { "mode": "live", "strategy": { "type": "manual", "settings": { "roots": ["XSP"] } },
              "live": { "broker": { "type": "ibkr", "environment": "paper" } } }
            """);
        var strategy = (ManualTrading)StrategyRegistry.Create(spec.Strategy).Strategy;
        Assert.Equal([new Root("XSP")], strategy.DefineUniverse().RootFilter);
    }
}
