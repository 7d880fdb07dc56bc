using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Results;

/// <summary>Computes the canonical backtest metrics from the run's raw products (DESIGN.md §19, §15.1).</summary>
public static class BacktestMetrics
{
    /// <summary>Trading days in a year, the factor that annualizes the daily risk-adjusted ratios.</summary>
    private const double TradingDaysPerYear = 252;
    private const double CalendarDaysPerYear = 365.25;

    /// <summary>The shortest run, in days, whose rate <see cref="BacktestResult.Cagr"/> reports - below this it is a projection off a handful of days.</summary>
    private const double MinimumAnnualizedDays = 90;

    /// <summary>
    /// Reduces the run's raw products — equity curve, fills, starting capital — to the full
    /// metric set and hands them to <see cref="BacktestResult"/> for storage (DESIGN.md §19,
    /// §15). All fields computed here are net of commission and slippage (DESIGN.md §4.6).
    /// </summary>
    public static BacktestResult Compute(IReadOnlyList<EquityPoint> equityCurve, IReadOnlyList<Fill> fills, decimal startingCapital)
    {
        // An empty curve means no change, so TotalPnl is zero and TotalReturn is zero for a
        // positive starting capital.
        decimal ending = equityCurve.Count > 0 ? equityCurve[^1].Equity : startingCapital;

        TradeExtraction extraction = TradeExtractor.Extract(fills);
        IReadOnlyList<TradeRecord> trades = extraction.Trades;
        IReadOnlyList<DailyPnl> daily = DailyBreakdown(equityCurve, startingCapital);
        (double sharpe, double sortino) = RiskAdjusted(equityCurve);

        // Position-track metrics. `trades` above is the fill-sequence merge that exists to
        // deliver to a strategy -- on a reversal it closes and reopens at the same instant,
        // so counting it reports both halves of every flip as a trade. Count positions.
        IReadOnlyList<PositionRecord> positions = extraction.Positions;
        // Strict comparisons leave break-even positions out of both lists, yet they are still
        // counted in Expectancy and WinRate.
        List<PositionRecord> wins = [.. positions.Where(p => p.RealizedPnl > 0)];
        List<PositionRecord> losses = [.. positions.Where(p => p.RealizedPnl < 0)];
        decimal grossWin = wins.Sum(p => p.RealizedPnl);
        // Negated so that gross loss is non-negative, which ProfitFactor relies on.
        decimal grossLoss = losses.Sum(p => -p.RealizedPnl);

        // No positions reports a 0 win rate, not NaN.
        double winRate = positions.Count == 0 ? 0d : (double)wins.Count / positions.Count;
        double profitFactor = ProfitFactor(grossWin, grossLoss);

        // MaxDrawdown is a 0..1 fraction (DESIGN.md §19), never a percentage — a caller
        // multiplying by 100 for display is the display layer's concern, not this one's.
        double maxDrawdown = MaxDrawdown(equityCurve);
        // The ending value is passed in so that CAGR and TotalPnl use the same figure.
        double? cagr = Cagr(equityCurve, startingCapital, ending);

        // Exposure is read off the trades against the days the curve covers.
        DateOnly[] days = [.. daily.Select(d => d.Date)];

        return new BacktestResult
        {
            EquityCurve = equityCurve,
            Fills = fills,
            Trades = trades,
            Positions = positions,
            DailyBreakdown = daily,
            StartingCapital = startingCapital,
            EndingEquity = ending,
            TotalPnl = ending - startingCapital,
            MaxDrawdown = maxDrawdown,
            Sharpe = sharpe,
            Sortino = sortino,
            WinRate = winRate,
            ProfitFactor = profitFactor,
            TradeCount = positions.Count,

            // Every relative figure below is a return on one specific capital at risk, and a
            // ratio whose denominator is zero has no value -- it is the measurement's failure,
            // not the period's result.
            TotalReturn = Ratio(ending - startingCapital, startingCapital),
            Cagr = cagr,
            Calmar = Calmar(cagr, maxDrawdown),
            Exposure = Exposure(days, trades),

            Expectancy = positions.Count == 0 ? decimal.Zero : positions.Sum(p => p.RealizedPnl) / positions.Count,
            AverageWin = wins.Count == 0 ? decimal.Zero : grossWin / wins.Count,
            AverageLoss = losses.Count == 0 ? decimal.Zero : -grossLoss / losses.Count,
            LargestWin = wins.Count == 0 ? decimal.Zero : wins.Max(p => p.RealizedPnl),
            LargestLoss = losses.Count == 0 ? decimal.Zero : losses.Min(p => p.RealizedPnl),

            // fills.Commission and the per-leg composite-bid/ask sums are independent axes
            // (DESIGN.md §6, §11.5, §14) and neither is derived from the other.
            TotalCommission = fills.Sum(f => f.Commission),
            TotalSlippage = TotalSlippage(fills),
        };
    }

    /// <summary>Per-leg slippage against the composite mid, summed over every fill; a leg without a mid contributes nothing (DESIGN.md §14.1).</summary>
    private static decimal TotalSlippage(IReadOnlyList<Fill> fills) =>
        fills.Sum(f => f.Legs.Sum(l => l.Mid is { } mid
            ? Math.Abs(l.Price - mid) * Math.Abs(l.SignedQuantity) * l.Instrument.Multiplier
            : decimal.Zero));

    /// <summary>
    /// Groups every curve observation by the calendar date of its timestamp and takes the
    /// last book value of each day, producing one <see cref="DailyPnl"/> per distinct day, in
    /// ascending date order, whose P&amp;L is that day's final value minus the prior day's.
    /// </summary>
    /// <remarks>
    /// The first day is measured from the starting capital.
    /// </remarks>
    private static IReadOnlyList<DailyPnl> DailyBreakdown(IReadOnlyList<EquityPoint> curve, decimal startingCapital)
    {
        // Days are the calendar date of each timestamp's own offset, not the exchange trading day
        // the scheduler uses, so a point late in the evening may land on a different day here.
        List<(DateOnly Date, decimal Net)> net =
        [
            .. curve
                .GroupBy(p => DateOnly.FromDateTime(p.Time.DateTime))
                .OrderBy(g => g.Key)
                .Select(g => (Date: g.Key, Net: g.Last().Equity)),
        ];

        List<DailyPnl> result = [];
        // The first day is measured from the starting capital, so its change includes any gap
        // between capital and the first observed equity.
        decimal prior = startingCapital;
        foreach ((DateOnly date, decimal end) in net)
        {
            result.Add(new DailyPnl(date, end - prior));
            prior = end;
        }

        return result;
    }

    /// <summary>Largest peak-to-trough fall in the equity curve, as a 0..1 fraction of the peak (DESIGN.md §19).</summary>
    private static double MaxDrawdown(IReadOnlyList<EquityPoint> curve)
    {
        if (curve.Count == 0) return 0d;
        // The peak starts at the first observation, not at the starting capital, so a loss before
        // the first point does not count as drawdown.
        decimal peak = curve[0].Equity;
        double worst = 0d;
        foreach (decimal cash in curve.Select(p => p.Equity))
        {
            if (cash > peak) peak = cash;
            // A non-positive peak would make the fraction meaningless or divide by zero, so those
            // points are skipped until the peak turns positive.
            if (peak <= decimal.Zero) continue;
            // For example, a peak of 120 falling to 90 is (120 - 90) / 120 = 0.25.
            double drawdown = (double)((peak - cash) / peak);
            if (drawdown > worst) worst = drawdown;
        }
        return worst;
    }

    /// <summary>
    /// Gross profit over gross loss across closed positions.
    /// Reports <see cref="double.PositiveInfinity"/> when gross loss is zero with positive gross win,
    /// reads 0 when there are neither (the "no trades" sentinel), and is otherwise the plain ratio —
    /// so a caller reads a finite value, 0, or +∞ rather than NaN (DESIGN.md §19).
    /// </summary>
    private static double ProfitFactor(decimal grossWin, decimal grossLoss) =>
        grossLoss > decimal.Zero ? (double)(grossWin / grossLoss)
        : grossWin > decimal.Zero ? double.PositiveInfinity
        : 0;

    /// <summary>A relative figure read off a ratio, with nothing reported when the denominator is not positive -- the book had nothing at risk.</summary>
    private static double? Ratio(decimal numerator, decimal denominator) =>
        denominator > decimal.Zero ? (double)(numerator / denominator) : null;

    /// <summary>
    /// Growth of the book taken as a <em>rate</em>, compounded out to a year: the period's ending-over-starting ratio raised to the calendar-days-per-year over the days the run spans.
    /// </summary>
    /// <remarks>
    /// This is the <em>rate</em> the period prints, projected to a year — a projection, not
    /// what the period returned; <see cref="BacktestResult.TotalReturn"/> is the latter. Nothing
    /// is reported for a curve of fewer than two points, a non-positive starting capital, a
    /// negative ending value, or a span shorter than <see cref="MinimumAnnualizedDays"/>.
    /// </remarks>
    private static double? Cagr(IReadOnlyList<EquityPoint> curve, decimal startingCapital, decimal ending)
    {
        // A negative ending makes the ratio negative, and a fractional power of it is not a real
        // number, so it is refused first. An ending of zero is allowed and yields -1.
        if (curve.Count < 2 || startingCapital <= decimal.Zero || ending < decimal.Zero) return null;

        // Counted in elapsed calendar time between the first and last points, not in trading days.
        double days = (curve[^1].Time - curve[0].Time).TotalDays;
        if (days < MinimumAnnualizedDays) return null;

        double multiple = (double)(ending / startingCapital);
        // For example, 100 growing to 110 over 182.625 days gives 1.1^2 - 1 = 0.21.
        double annualized = Math.Pow(multiple, CalendarDaysPerYear / days) - 1;

        // A book that ended at zero is a total loss, and that rate is the period's full loss (-100%), not undefined. Only a non-finite rate leaves the figure unreported.
        return double.IsFinite(annualized) ? annualized : null;
    }

    /// <summary>
    /// Return over risk: the rate <see cref="Cagr"/> reports over the worst peak-to-trough loss
    /// the curve recorded, reported only when both are present and the drawdown is positive.
    /// </summary>
    private static double? Calmar(double? cagr, double maxDrawdown) =>
        cagr is { } annualized && maxDrawdown > 0 ? annualized / maxDrawdown : null;

    /// <summary>The fraction of the run's trading days on which the book held anything at all.</summary>
    private static double? Exposure(DateOnly[] days, IReadOnlyList<TradeRecord> trades)
    {
        if (days.Length == 0) return null;
        // Each flag marks one curve day; marking days rather than summing trade spans keeps
        // overlapping trades from counting a day twice.
        bool[] loaded = new bool[days.Length];
        foreach (TradeRecord trade in trades)
        {
            // A trade opened on a day missing from the curve starts at the next curve day.
            int opened = FirstDayFrom(days, DateOnly.FromDateTime(trade.OpenTime.DateTime));
            // The close day itself counts as held. The exclusive end is the first curve day after
            // the close, so a trade opened and closed on the same day marks that one day.
            int closed = FirstDayAfter(days, DateOnly.FromDateTime(trade.CloseTime.DateTime));
            for (int day = opened; day < closed; day++) loaded[day] = true;
        }
        return (double)loaded.Count(held => held) / days.Length;
    }

    private static int FirstDayFrom(DateOnly[] days, DateOnly value)
    {
        // The days come from DailyBreakdown in ascending order, which BinarySearch requires; a
        // miss returns the complement of the insertion index.
        int index = Array.BinarySearch(days, value);
        return index >= 0 ? index : ~index;
    }

    private static int FirstDayAfter(DateOnly[] days, DateOnly value)
    {
        int index = Array.BinarySearch(days, value);
        return index >= 0 ? index + 1 : ~index;
    }

    /// <summary>
    /// Mean-to-stddev and mean-to-downside-stddev of day-over-day equity returns, annualized by
    /// <c>√(TradingDaysPerYear)</c> against the market's trading-day annual count rather than a
    /// 365-day one. Reports 0 when either standard deviation is not positive — the conventional
    /// degenerate case, not an undefined value.
    /// </summary>
    private static (double Sharpe, double Sortino) RiskAdjusted(IReadOnlyList<EquityPoint> curve)
    {
        // One return per day with observations, from the day's final book value.
        List<decimal> dayEnds = [.. curve
            .GroupBy(p => DateOnly.FromDateTime(p.Time.DateTime))
            .OrderBy(g => g.Key)
            .Select(g => g.Last().Equity)];
        if (dayEnds.Count < 2) return (0d, 0d);

        List<double> returns = [];
        // A zero prior value is skipped, since a return from it is undefined; fewer than two
        // returns yields zero for both ratios.
        for (int i = 1; i < dayEnds.Count; i++)
            if (dayEnds[i - 1] != decimal.Zero)
                returns.Add((double)((dayEnds[i] - dayEnds[i - 1]) / dayEnds[i - 1]));
        if (returns.Count < 2) return (0d, 0d);

        double mean = returns.Average();
        // This is the population deviation, dividing by the count rather than by count minus one.
        double stdDev = Math.Sqrt(returns.Sum(r => (r - mean) * (r - mean)) / returns.Count);
        // Only negative returns add to the sum, but it is divided by the full count, so gain days
        // dilute the downside deviation; with no down days it is 0 and Sortino reports 0.
        double downsideStdDev = Math.Sqrt(returns.Sum(r => Math.Min(0, r) * Math.Min(0, r)) / returns.Count);

        double annual = stdDev > 0 ? mean / stdDev * Math.Sqrt(TradingDaysPerYear) : 0d;
        double downsideAnnual = downsideStdDev > 0 ? mean / downsideStdDev * Math.Sqrt(TradingDaysPerYear) : 0d;
        return (annual, downsideAnnual);
    }
}
