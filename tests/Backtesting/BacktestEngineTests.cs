/*
 * Tests of the backtest engine drive a scripted strategy through a hand-built list of one-contract
 * market slices, then check the fills, order status updates and warnings it records and the
 * figures in the BacktestResult. Each test builds a Script whose step runs on every data callback
 * with that callback's index. Run wires an in-memory source, the US CBOE calendar, the chosen fill
 * model, a 0.65 per-contract commission and SPX settlement into a BacktestEngine. Because Slices
 * starts at 09:31 with one slice a minute, callback n sees the 09:31+n slice. An order sent there
 * is first matched on the slice after it.
 */
using ElsaLor.Backtesting;
using ElsaLor.Backtesting.Fills;
using ElsaLor.Backtesting.Results;
using ElsaLor.Core.Execution;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Pricing;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Tests.Backtesting;

public class BacktestEngineTests
{
    static readonly DateOnly Day = new(2024, 6, 7);
    static readonly OptionContract Put = new(Root.SPXW, Day.AddDays(14), 5000m, Right.Put);
    /// <summary>
    /// ExpiringPut expires on the run day itself, so a position in it is settled within the one-day
    /// run; Put expires fourteen days later and is only ever marked.
    /// </summary>
    static readonly OptionContract ExpiringPut = new(Root.SPXW, Day, 5000m, Right.Put);

    /// <summary>A strategy that runs the script's step on each data callback, with the callback's number.</summary>
    sealed class Script(Action<IStrategyContext, int> step) : StrategyBase<IStrategyContext>
    {
        /// <summary>
        /// Counts data callbacks; the post-increment in OnData hands the step 0 on the first call,
        /// 1 on the second and so on.
        /// </summary>
        int _calls;
        public readonly List<Fill> Fills = [];
        public readonly List<OrderStatusUpdate> Statuses = [];
        public override Cadence Cadence => Cadence.EveryMinute;
        public override void OnData(IStrategyContext ctx) => step(ctx, _calls++);
        public override void OnFill(IStrategyContext ctx, Fill fill) => Fills.Add(fill);
        public override void OnOrderStatus(IStrategyContext ctx, OrderStatusUpdate update) => Statuses.Add(update);
    }

    /// <summary>A script sending, on the n-th callback, the orders <paramref name="orders"/> gives for n.</summary>
    static Script Sending(Func<int, Order[]> orders) => new((ctx, n) =>
    {
        foreach (var order in orders(n)) ctx.Submit(order);
    });

    sealed class Warnings : IStrategyLogger
    {
        public readonly List<string> Lines = [];
        public void Info(string message) { }
        public void Warn(string message) => Lines.Add(message);
        public void Error(string message) { }
    }

    /// <summary>
    /// Builds times on Day with a fixed UTC−4 offset, which is US Eastern daylight time in June;
    /// At(9, 31) is 09:31 on 2024-06-07 at −04:00.
    /// </summary>
    static DateTimeOffset At(int hour, int minute) => new(Day.ToDateTime(new TimeOnly(hour, minute)), TimeSpan.FromHours(-4));

    /// <summary>One slice a minute from 09:31, each quoting the contract at its (bid, ask), then the 16:00 closing snapshot repeating the last.</summary>
    static List<MarketSlice<OptionMarket>> Slices(decimal spot, OptionContract contract, params (decimal Bid, decimal Ask)[] quotes)
    {
        // Every market holds a one-quote chain for the single contract, with sizes of 1 on each
        // side, and the same spot throughout.
        OptionMarket Market((decimal Bid, decimal Ask) q) => new(new OptionChain(spot,
            [new OptionQuote(contract, new Quote(q.Bid, q.Ask, 1, 1, null), new Greeks(-0.3, null, 0, 0, 0, 0.2))]),
            OptionUnderlying.Spx.Instrument);
        // Three quotes give slices at 09:31, 09:32 and 09:33.
        var slices = quotes.Select((q, i) => new MarketSlice<OptionMarket>(At(9, 31 + i), Market(q))).ToList();
        // The 16:00 closing snapshot repeats the last quote, so positions still held at the end
        // are marked at that quote.
        slices.Add(new MarketSlice<OptionMarket>(At(16, 0), Market(quotes[^1]), ClosingSnapshot: true));
        return slices;
    }

    static Task<BacktestResult> Run(IFillModel fill, List<MarketSlice<OptionMarket>> slices, IStrategy strategy, IStrategyLogger? log = null)
    {
        var engine = new BacktestEngine<OptionMarket>(new InMemoryMarketDataSource<OptionMarket>(slices), new UsCboeOptionsCalendar(),
            new BacktestModels<OptionMarket>(fill, new PerContractCommissionModel(0.65m), new OptionSettlementModel(OptionUnderlying.Spx)),
            new BacktestConfig { Logger = log ?? NullStrategyLogger.Instance });
        return engine.RunAsync(strategy, engine);
    }

    static Order Buy(OptionContract contract, decimal limit) => Order.Create([new OrderLeg(contract, Side.Buy, 1)], limit);

    /// <summary>
    /// A sell's limit is a net price, so a credit is written as a negative limit, as in the −2.40
    /// sell below.
    /// </summary>
    static Order Sell(OptionContract contract, decimal limit) => Order.Create([new OrderLeg(contract, Side.Sell, 1)], limit);

    [Fact]
    public async Task A_limit_fills_on_the_next_slice_at_the_fill_models_price_and_one_that_rested_at_its_limit()
    {
        // The 2.10 limit meets the 2.10 ask and fills on the next slice; the 1.80 limit is below
        // the 1.90 bid and only fills once the third slice's 1.70 ask comes under it.
        var atOnce = Buy(Put, 2.10m);
        var resting = Buy(Put, 1.80m);
        var strategy = Sending(n => n == 0 ? [atOnce, resting] : []);

        // Both orders are sent on callback 0 (09:31), so 09:32 is the first slice they can be
        // matched on.
        var result = await Run(new SlippageFillModel(0.05m), Slices(5100m, Put, (1.90m, 2.10m), (1.90m, 2.10m), (1.50m, 1.70m)), strategy);

        Assert.Equal(2, strategy.Fills.Count);
        var first = strategy.Fills[0];
        // At(9, 32) shows the order was not matched on the 09:31 slice it was sent on; one
        // contract at 0.65 gives the 0.65 commission.
        Assert.Equal((atOnce.Id, At(9, 32), 2.05m, 0.65m), (first.OrderId, first.Time, first.NetPrice, first.Commission));
        // Slipped to 1.65 on the third slice, but a limit that rested fills at its own price.
        var second = strategy.Fills[1];
        Assert.Equal((resting.Id, At(9, 33), 1.80m), (second.OrderId, second.Time, second.NetPrice));
        // Both held, marked at the 1.60 mid.
        Assert.Equal(100_000m - 205m - 180m - 1.30m + 2 * 160m, result.EndingEquity);
    }

    [Fact]
    public async Task A_cancel_or_a_modify_takes_effect_at_the_next_slice_before_it_is_matched()
    {
        // Both orders would fill at once on the 2.10 ask if the cancel or the modify were not
        // applied before matching.
        var cancelled = Buy(Put, 2.10m);
        var repriced = Buy(Put, 2.10m);
        var strategy = new Script((ctx, n) =>
        {
            if (n != 0) return;
            ctx.Cancel(ctx.Submit(cancelled));
            // Repriced to 1.00, under the 1.90 bid on every slice, the order cannot fill and stays
            // open until the close expires it.
            ctx.Modify(ctx.Submit(repriced), 1.00m);
        });

        await Run(new SlippageFillModel(0.05m), Slices(5100m, Put, (1.90m, 2.10m), (1.90m, 2.10m), (1.90m, 2.10m)), strategy);

        Assert.Empty(strategy.Fills);
        // The cancel is dated 09:32, the next slice, rather than 09:31 when it was called.
        Assert.Contains(new OrderStatusUpdate(cancelled.Id, OrderStatus.Cancelled, At(9, 32)), strategy.Statuses);
        Assert.Contains(new OrderStatusUpdate(repriced.Id, OrderStatus.Expired, At(16, 0)), strategy.Statuses);
    }

    [Fact]
    public async Task A_day_order_not_filled_by_the_close_expires_and_one_sent_too_late_to_be_matched_is_named()
    {
        // The 0.50 limits are far under the 1.90 bid, so neither order fills and both expire at
        // 16:00.
        var early = Buy(Put, 0.50m);
        var late = Buy(Put, 0.50m);
        // Callback 2 falls on 09:33, the last minute slice, so the only slice left for late is the
        // 16:00 closing snapshot, where it expires unmatched.
        var strategy = Sending(n => n switch { 0 => [early], 2 => [late], _ => [] });
        var log = new Warnings();

        await Run(new SlippageFillModel(0.05m), Slices(5100m, Put, (1.90m, 2.10m), (1.90m, 2.10m), (1.90m, 2.10m)), strategy, log);

        Assert.Empty(strategy.Fills);
        Assert.Contains(new OrderStatusUpdate(early.Id, OrderStatus.Expired, At(16, 0)), strategy.Statuses);
        Assert.Contains(new OrderStatusUpdate(late.Id, OrderStatus.Expired, At(16, 0)), strategy.Statuses);
        // Assert.Single also requires that early, which was matched on slices without filling,
        // draws no such warning.
        var neverMatched = Assert.Single(log.Lines, l => l.Contains("expired never matched"));
        Assert.Contains(late.Id.ToString(), neverMatched);
    }

    [Fact]
    public async Task A_stop_fills_at_market_once_the_mid_reaches_its_trigger_and_a_triggered_stop_limit_once_its_limit_is_met()
    {
        // The market sell of three fills on 09:32 at the 1.90 bid, netting 3 × −1.90 = −5.70.
        var shortThree = Order.Create([new OrderLeg(Put, Side.Sell, 3)], 0m, OrderType.Market);
        var stop = Order.Create([new OrderLeg(Put, Side.Buy, 1)], 0m, OrderType.Stop, stopTrigger: 2.50m);
        // This stop-limit's limit equals its trigger, while wideStopLimit below has room up to
        // 3.00.
        var stopLimit = Order.Create([new OrderLeg(Put, Side.Buy, 1)], 2.50m, OrderType.StopLimit, stopTrigger: 2.50m);
        var wideStopLimit = Order.Create([new OrderLeg(Put, Side.Buy, 1)], 3.00m, OrderType.StopLimit, stopTrigger: 2.50m);
        var strategy = Sending(n => n == 0 ? [shortThree, stop, stopLimit, wideStopLimit] : []);

        await Run(new SlippageFillModel(0.05m),
            Slices(5100m, Put, (1.90m, 2.10m), (1.90m, 2.10m), (2.30m, 2.50m), (2.50m, 2.70m), (2.30m, 2.50m)), strategy);

        // At 09:33 the ask reaches 2.50 but the 2.40 mid does not; the 2.60 mid at 09:34 triggers all three. The
        // stop takes the ask and the wide stop-limit the slipped 2.65, as a new limit would; the 2.50 stop-limit
        // waits until 09:35 and fills at its limit, though the mid has fallen back below its trigger.
        Assert.Equal([(shortThree.Id, At(9, 32), -5.70m), (stop.Id, At(9, 34), 2.70m), (wideStopLimit.Id, At(9, 34), 2.65m),
            (stopLimit.Id, At(9, 35), 2.50m)], strategy.Fills.Select(f => (f.OrderId, f.Time, f.NetPrice)));
    }

    [Fact]
    public async Task A_short_option_held_to_expiry_is_settled_at_intrinsic()
    {
        // Sold at market on the 09:31 callback, the expiring put fills at the next slice's 11.80
        // bid.
        var strategy = Sending(n => n == 0 ? [Order.Create([new OrderLeg(ExpiringPut, Side.Sell, 1)], 0m, OrderType.Market)] : []);

        // With spot at 4990, the 5000 put settles at its intrinsic 5000 − 4990 = 10.
        var result = await Run(new SlippageFillModel(0.05m), Slices(4990m, ExpiringPut, (11.80m, 12.20m), (11.80m, 12.20m)), strategy);

        Assert.Equal(2, result.Fills.Count);
        Assert.Equal(-11.80m, result.Fills[0].NetPrice);
        var settled = result.Fills[1];
        Assert.Equal((FillOrigin.Settlement, 10m), (settled.Origin, settled.NetPrice));
        // Receives 1180 for the sale, pays 0.65 commission and 10 × 100 = 1000 at settlement; the
        // settlement fill adds no commission to this figure.
        Assert.Equal(100_000m + 1180m - 0.65m - 1000m, result.EndingEquity);
        // The sale and its settlement count as a single trade.
        Assert.Equal(1, result.TradeCount);
    }

    [Fact]
    public async Task The_results_metrics_match_the_fills()
    {
        // The buy is sent on callback 0 and fills at 09:32; the sell is sent on callback 2 (09:33)
        // and fills on the 09:34 slice.
        var strategy = Sending(n => n switch { 0 => [Buy(Put, 2.10m)], 2 => [Sell(Put, -2.40m)], _ => [] });

        // MidpointFillModel fills at the mid: 2.00 for the buy and 2.50 for the sell.
        var result = await Run(new MidpointFillModel(), Slices(5100m, Put, (1.90m, 2.10m), (1.90m, 2.10m), (1.40m, 1.60m), (2.40m, 2.60m)), strategy);

        // Bought at the 2.00 mid, marked down to 1.50, sold at the 2.50 mid, 0.65 a contract each way.
        Assert.Equal([2.00m, -2.50m], result.Fills.Select(f => f.NetPrice));
        // Gross (2.50 − 2.00) × 100 = 50 less two 0.65 commissions gives 48.70.
        Assert.Equal(48.70m, result.TotalPnl);
        Assert.Equal(1.30m, result.TotalCommission);
        // Equity peaks at the starting 100 000 and bottoms at 09:33, when the position bought for
        // 200.65 is marked at 150. That gives a drawdown of 50.65 / 100 000, compared to 12
        // decimal places.
        Assert.Equal((double)((100_000m - (100_000m - 200.65m + 150m)) / 100_000m), result.MaxDrawdown, 12);
        var trade = Assert.Single(result.Trades);
        Assert.Equal((50m, 1.30m), (trade.GrossPnl, trade.Commission));
        // One trade, and it won, so the win rate is 1.
        Assert.Equal((1, 1d), (result.TradeCount, result.WinRate));
    }
}
