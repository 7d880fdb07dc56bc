using System;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

// Sells a one-lot SPXW put spread at 10:00 ET on days when the last VIX reading is under 25, and
// lets it settle. It declares the daily bars and VIX
// it reads (extended source only) and the open interest it logs.
public sealed class VixPutSpread : OptionStrategyBase
{
    public override OptionSelector DefineUniverse() => OptionSelector.All.Roots(Root.SPXW).DteBetween(1, 3);
    public override OptionSelector? DefineBand(OptionSelector universe) => universe.AroundSpot(0.03m).ForRight(Right.Put);
    public override HistorySpec DefineHistory() => HistorySpec.Of(5, HistorySeries.UnderlyingBars | HistorySeries.Vix);
    public override OptionDataSpec DefineOptionData() => OptionDataSpec.Of(OptionData.OpenInterest);
    public override Cadence Cadence => Cadence.Every(TimeSpan.FromMinutes(30));

    public override void OnData(IOptionContext ctx)
    {
        if (ctx.Now.Hour != 10 || ctx.Now.Minute != 0)
            return;
        var bars = ctx.History.Underlying;
        var vix = ctx.History.Vix;
        var shortPut = ctx.Chain.ByDelta(Right.Put, -0.25);
        ctx.Log.Info($"history: {bars.Count} daily bars, last close {bars[^1].Close}; VIX {vix[^1].Value}; "
            + $"open interest {shortPut?.OpenInterest} at the {shortPut?.Strike} put");
        if (shortPut is null || vix[^1].Value >= 25m)
            return;
        var longPut = ctx.Chain.ByStrike(shortPut.Strike - 30m, Right.Put, shortPut.Expiry);
        if (longPut is null)
            return;
        ctx.Submit(new SpreadBuilder().Sell(shortPut.Contract).Buy(longPut.Contract).ForCredit(1m).Day());
    }
}
