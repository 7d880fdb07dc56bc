using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Options.Volatility;

/// <summary>
/// Tells a replay that its band cannot compute ATM IV on the days its ranking ran, and names the fix.
/// </summary>
/// <remarks>Only trading days count, once each, by the distinct days to expiry after today among the chain's
/// quotes. A day is missed when no expiry sits at <see cref="TargetDte"/> and none lies on each side of it.</remarks>
public sealed class AtmIvBandAudit
{
    private const int TargetDte = 30;

    private readonly Action<string> _warn;

    private DateOnly? _lastDay;

    /// <summary>
    /// This is private so that every instance comes from Watch, which attaches the handler.
    /// </summary>
    private AtmIvBandAudit(Action<string> warn) => _warn = warn;

    /// <summary>How many trading days the watcher has observed.</summary>
    public int Days { get; private set; }

    /// <summary>How many of those days the chain's expiries did not straddle <see cref="TargetDte"/>.</summary>
    public int Missed { get; private set; }

    /// <summary>Watches <paramref name="market"/>'s slices for a strategy whose history declares <c>AtmIv</c>.</summary>
    /// <remarks>Returns <c>null</c> for every other strategy.</remarks>
    /// <param name="now">The run's clock, so the audit files its counts under the day the backtest is on rather
    /// than under the host's calendar.</param>
    public static AtmIvBandAudit? Watch(
        HistorySpec history, IMarketView<OptionMarket> market, Func<DateTimeOffset> now, Action<string> warn)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(market);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(warn);

        // HasFlag accepts a history that declares AtmIv alongside other series.
        if (!history.Series.HasFlag(HistorySeries.AtmIv)) return null;

        var audit = new AtmIvBandAudit(warn);
        // DateTime drops the offset, so the day is the clock's own date and is not converted to
        // UTC.
        market.SliceArrived += () => audit.Observe(DateOnly.FromDateTime(now().DateTime), market.Current.Chain);
        return audit;
    }

    private void Observe(DateOnly today, OptionChain chain)
    {
        // Once per day, and only once the chain has quotes.
        if (_lastDay is { } last && last == today || chain.Quotes.Count == 0) return;

        // _lastDay is set only after the empty check. A day whose first slices had no quotes is
        // still counted once quotes arrive.
        _lastDay = today;
        Days++;

        // Expiries today or earlier drop out. An expiry exactly 30 days out gives a DTE of 30.
        var dtes = chain.Quotes
            .Select(q => q.Expiry.DayNumber - today.DayNumber)
            .Where(d => d > 0)
            .Distinct()
            .Order()
            .ToList();

        // For example, DTEs 23 and 44 straddle 30 and pass. A chain of 7, 14 and 21, or one of
        // only 45 and 60, is a miss.
        if (dtes.Contains(TargetDte) || (dtes.Any(d => d < TargetDte) && dtes.Any(d => d > TargetDte))) return;

        ++Missed;
        if (Missed > 1) return; // the first occurrence is the warning; the end names how many there were

        // The list is empty when every quote expires today or earlier.
        var streamed = dtes.Count == 0 ? "none after today" : $"{string.Join(", ", dtes)} DTE";
        // TargetDte - 3 and TargetDte + 4 read as 27 and 34 in the text.
        _warn(
            $"The streamed chain on {today:yyyy-MM-dd} had no expiry on one side of {TargetDte} days " +
            $"(its expiries: {streamed}), and this strategy declares {nameof(HistorySeries.AtmIv)} history. " +
            $"{nameof(AtmIvCalculator)}.{nameof(AtmIvCalculator.FromChain)} reads ATM IV at {TargetDte} days by " +
            "interpolating between an expiry on each side of it, so on such a day it returns null, and a gate that " +
            "returns on null does not open. That is right if the strategy reads only ctx.History.AtmIv. If it ranks " +
            $"today's {nameof(AtmIvCalculator.FromChain)} against that history, the band has to stream an expiry on " +
            $"each side of {TargetDte} days: u.{nameof(OptionChainExtensions.NearestExpiries)}({TargetDte - 3}, " +
            $"{TargetDte + 4}, 45) streams the weekly expiries just under and just over {TargetDte} days beside a {45}-day one.");
    }

    /// <summary>When more than one day was missed, warns once after the run with how many of the observed days
    /// were.</summary>
    public void ReportRunEnd()
    {
        // A single missed day already warned during the run.
        if (Missed < 2) return;

        _warn(
            $"{Missed} of {Days} trading days streamed no expiry on one side of {TargetDte} days, so " +
            $"{nameof(AtmIvCalculator)}.{nameof(AtmIvCalculator.FromChain)} had nothing to interpolate and returned null " +
            "on each of them. If the strategy ranks FromChain against ctx.History.AtmIv, its gate could not open on " +
            $"those days: add targets just under and just over {TargetDte} days to the band, as in " +
            $"u.{nameof(OptionChainExtensions.NearestExpiries)}({TargetDte - 3}, {TargetDte + 4}, 45).");
    }
}
