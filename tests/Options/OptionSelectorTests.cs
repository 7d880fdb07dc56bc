/*
 * Exercises option selection: a band built from chained filters narrows a chain by root, days to
 * expiry, right, the expiries nearest each target day plus held ones, and strikes near spot; a
 * band is also checked against a universe that must enclose it.
 */
using ElsaLor.Options;

namespace ElsaLor.Tests.Options;

public class OptionSelectorTests
{
    static readonly DateOnly Day = new(2024, 6, 3);

    /// <summary>
    /// Lists every strike in both rights for each given day count, so only the selector's filters
    /// decide what survives.
    /// </summary>
    static List<OptionContract> Chain(params int[] dtes) =>
        [.. from dte in dtes
            from strike in new[] { 4800m, 4900m, 4950m, 5000m, 5050m, 5100m, 5200m }
            from right in new[] { Right.Call, Right.Put }
            select new OptionContract(Root.SPXW, Day.AddDays(dte), strike, right)];

    [Fact]
    public void Resolve_keeps_the_expiry_nearest_each_target_and_the_held_ones_inside_the_window_then_strikes_around_spot()
    {
        var band = OptionSelector.All.Roots(Root.SPXW).DteBetween(1, 45).AroundSpot(0.02m).ForRight(Right.Put)
            .NearestExpiries(7, 30);
        // A held expiry is kept even when it is nearest no target, provided it lies within the
        // days-to-expiry range.
        var held = new HashSet<DateOnly> { Day.AddDays(14), Day };

        var picked = band.Resolve(Chain(0, 5, 8, 14, 21, 29, 31, 60), 5000m, Day, held);

        Assert.All(picked, c => Assert.Equal(Right.Put, c.Right));
        // 8 is nearest 7, 31 beats 29 on the tie at 30; 14 is held; 0 is held but below the window.
        Assert.Equal([8, 14, 31], picked.Select(c => c.Expiry.DayNumber - Day.DayNumber).Distinct().Order());
        // 2% of spot 5000 is 100, so 4900 through 5100 stay and 4800 and 5200 fall out.
        Assert.Equal([4900m, 4950m, 5000m, 5050m, 5100m], picked.Select(c => c.Strike).Distinct().Order());

        var nearest = band with { SpotPct = null, StrikeCountPerSide = 1 };
        Assert.Equal([4950m, 5000m], nearest.Resolve(Chain(8), 5000m, Day).Select(c => c.Strike).Order());
    }

    [Fact]
    public void A_band_reaching_past_its_universe_is_refused()
    {
        var universe = OptionSelector.All.Roots(Root.SPXW).DteBetween(0, 45);
        universe.ValidateAsEnvelope("universe");
        universe.AroundSpot(0.05m).NearestExpiries(7, 30).ValidateUnder(universe, "band");

        Assert.Throws<ArgumentException>(() => universe.NearestExpiries(7, 60).ValidateUnder(universe, "band"));
        Assert.Throws<ArgumentException>(() => universe.DteBetween(10, 90).ValidateUnder(universe, "band"));
        Assert.Throws<ArgumentException>(() => universe.Roots(Root.SPX).ValidateUnder(universe, "band"));
        // A selector with roots but no days-to-expiry range cannot serve as an envelope.
        Assert.Throws<ArgumentException>(() => OptionSelector.All.Roots(Root.SPXW).ValidateAsEnvelope("universe"));
    }
}
