using ElsaLor.Core.MarketData;

namespace ElsaLor.Backtesting;

/// <summary>
/// Builds the trading day's session from the underlying prices seen in session: the open, high
/// and low so far, and the previous day's last price as its close. A field the feed supplies
/// wins over the one built here.
/// </summary>
public sealed class DayTracker
{
    private decimal? _open;
    private decimal? _high;
    private decimal? _low;
    private decimal? _previousClose;
    private decimal? _last;

    /// <summary>Folds one slice's underlying price in and returns the day's session as it now stands.</summary>
    public DaySession Update(DaySession feedDay, decimal underlying, bool isNewDay, bool inSession)
    {
        if (isNewDay)
        {
            _previousClose = _last;
            _open = _high = _low = _last = null;
        }
        if (inSession && underlying > 0m)
        {
            _open ??= underlying;
            _high = Math.Max(_high ?? underlying, underlying);
            _low = Math.Min(_low ?? underlying, underlying);
            _last = underlying;
        }
        return new DaySession(feedDay.Open ?? _open, feedDay.High ?? _high, feedDay.Low ?? _low,
            feedDay.PreviousClose ?? _previousClose);
    }
}
