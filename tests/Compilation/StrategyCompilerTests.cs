/*
 * Tests StrategyCompiler on two sample strategies and on edited copies of them. Check returns Ok,
 * diagnostics and disclosures instead of throwing, while CompileAndLoad throws on the same bad
 * sources. Each failing source is made with a string Replace on a valid one, so the replaced text
 * must still be present in that source.
 */
using ElsaLor.Contracts;
using ElsaLor.Strategies.Compilation;

namespace ElsaLor.Tests.Compilation;

public class StrategyCompilerTests
{
    /// <summary>
    /// Every sample starts with these usings, so the line lookup in the error test counts them too.
    /// </summary>
    const string Usings = "using System;\nusing ElsaLor.Core.Strategies;\nusing ElsaLor.Options;\n";

    // Sells three puts at market with no stop, on non-event days.
    const string NakedPut = Usings + """
        public sealed class NakedPut : OptionStrategyBase
        {
            public override OptionSelector DefineUniverse() => OptionSelector.All.Roots(Root.SPXW).DteBetween(0, 7);
            public override Cadence Cadence => Cadence.EveryMinute;
            public override void OnData(IOptionContext ctx)
            {
                if (ctx.Events.IsEventDay(DateOnly.FromDateTime(ctx.Now.DateTime))) return;
                if (ctx.Chain.Atm(Right.Put) is { } put)
                    ctx.Submit(new SpreadBuilder().Sell(put.Contract, 3).AtMarket().Day());
            }
        }
        """;

    // A vertical sized at run time, priced, with a stop on the same builder variable.
    const string StoppedVertical = Usings + """
        public sealed class StoppedVertical : OptionStrategyBase
        {
            public override OptionSelector DefineUniverse() => OptionSelector.All.Roots(Root.SPXW).DteBetween(0, 7);
            public override OptionSelector? DefineBand(OptionSelector universe) => universe.AroundSpot(0.02m);
            public override void OnStart(IOptionContext ctx) { }
            public override void OnData(IOptionContext ctx)
            {
                var lots = ctx.Portfolio.Positions.Count + 1;
                var b = new SpreadBuilder();
                b.Sell(ctx.Chain.Atm(Right.Put)!.Contract, lots);
                b.Buy(ctx.Chain.Nearest(ctx.Underlying - 50m, Right.Put)!.Contract, lots);
                ctx.Submit(b.ForCredit(1m).StopAt(3m).Day());
            }
        }
        """;

    readonly StrategyCompiler _compiler = new();

    [Fact]
    public void A_valid_strategy_is_ok_with_its_type_envelope_and_the_disclosures_read_off_its_orders()
    {
        // DteBetween(0, 7) yields the proven expiry statement and a maximum of 7 days, the literal
        // 3 passed to Sell yields the quantity literal, and the IsEventDay call marks economic
        // events as used.
        var result = _compiler.Check(NakedPut);

        Assert.True(result.Ok);
        Assert.Equal("NakedPut", result.StrategyType);
        Assert.Equal("SPX", result.UnderlyingSymbol);
        Assert.Equal(7, result.MaxDaysToExpiry);
        var d = result.Disclosures!;
        Assert.Contains(d.Statements, s => s.Tier == "proven" && s.Text == "Uses contracts expiring in 0 to 7 days.");
        var detected = d.Statements.Where(s => s.Tier == "detected").Select(s => s.Text).ToList();
        Assert.Equal(3, detected.Count);
        Assert.Contains(detected, t => t.StartsWith("Sends market orders"));
        Assert.Contains(detected, t => t.Contains("sells options and buys none"));
        Assert.Contains(detected, t => t.Contains("never places a stop"));
        Assert.Equal(3, d.MaxQuantityLiteral);
        Assert.True(d.UsesEconomicEvents);
    }

    [Fact]
    public void A_balanced_stopped_order_with_a_computed_size_discloses_no_risk_and_pins_no_quantity()
    {
        // The size comes from the computed lots variable, so no literal is pinned; buying as well
        // as selling, with a stop, leaves no detected risk statement.
        var result = _compiler.Check(StoppedVertical);

        // The diagnostics become the failure message if the check is not Ok.
        Assert.True(result.Ok, string.Join("\n", result.Diagnostics.Select(x => x.Message)));
        var d = result.Disclosures!;
        Assert.DoesNotContain(d.Statements, s => s.Tier == "detected");
        Assert.Null(d.MaxQuantityLiteral);
        Assert.False(d.UsesEconomicEvents);
    }

    [Fact]
    public void A_compile_error_is_reported_at_its_line_and_column()
    {
        // Returning a value from the void OnData gives exactly one CS0127 error.
        var source = NakedPut.Replace("return;", "return 1;");
        var lines = source.Split('\n');
        var line = Array.FindIndex(lines, l => l.Contains("return 1;"));

        var result = _compiler.Check(source);

        Assert.False(result.Ok);
        var error = Assert.Single(result.Diagnostics);
        Assert.Equal(("error", "CS0127"), (error.Severity, error.Id));
        // Line and column are one-based, so the zero-based index from Split and the result of
        // IndexOf each get one added.
        Assert.Equal((line + 1, lines[line].IndexOf("return 1;") + 1), (error.Line, error.Column));
        Assert.Throws<ArgumentException>(() => _compiler.CompileAndLoad(source));
    }

    [Theory]
    [InlineData("System.IO.File.Delete(\"x\");")]
    [InlineData("_ = Environment.MachineName.Length;")]
    public void A_forbidden_api_is_refused_before_the_strategy_loads(string reach)
    {
        // The forbidden call is inserted as its own line just before the event-day check.
        var source = NakedPut.Replace("if (ctx.Events", reach + "\n        if (ctx.Events");

        var result = _compiler.Check(source);

        Assert.False(result.Ok);
        // Check reports TL0009, while CompileAndLoad refuses with the StrategyUsesForbiddenApi
        // cause.
        Assert.Contains(result.Diagnostics, x => x.Id == "TL0009");
        var refused = Assert.Throws<RunRefusedException>(() => _compiler.CompileAndLoad(source));
        Assert.Equal("StrategyUsesForbiddenApi", refused.Cause);
    }

    [Fact]
    public void A_strategy_that_can_never_place_an_order_is_inert()
    {
        // Removing the Cadence override must leave exactly one diagnostic, TL0008.
        var source = NakedPut.Replace("public override Cadence Cadence => Cadence.EveryMinute;", "");

        var result = _compiler.Check(source);

        Assert.False(result.Ok);
        Assert.Equal("TL0008", Assert.Single(result.Diagnostics).Id);
    }
}
