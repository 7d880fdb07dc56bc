using System;

namespace ElsaLor.Core.Calendars;

/// <summary>
/// The trading calendar contract: which dates have a session, and the opening/closing
/// instant of each session. The framework never assumes weekday adjacency.
/// </summary>
public interface IExchangeCalendar
{
    /// <summary>The exchange's market time zone.</summary>
    string MarketTimeZoneId => "America/New_York";

    /// <summary>Whether <paramref name="date"/> has a regular session.</summary>
    bool IsTradingDay(DateOnly date);

    /// <summary>The market-time session open for <paramref name="date"/>.</summary>
    DateTimeOffset SessionOpen(DateOnly date);

    /// <summary>The market-time session close for <paramref name="date"/>.</summary>
    DateTimeOffset SessionClose(DateOnly date);

    // ---- Defaulted conveniences. ----

    /// <summary>Converts an instant to market time.</summary>
    DateTimeOffset ToMarketTime(DateTimeOffset instant)
    {
        // Throws TimeZoneNotFoundException if the host cannot resolve MarketTimeZoneId.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(MarketTimeZoneId);
        return TimeZoneInfo.ConvertTime(instant, zone);
    }

    /// <summary>The market-time date an instant falls in.</summary>
    DateOnly TradingDayOf(DateTimeOffset instant)
        => DateOnly.FromDateTime(ToMarketTime(instant).DateTime);

    /// <summary>True iff <paramref name="instant"/> is inside its trading day's session.</summary>
    bool IsInSession(DateTimeOffset instant)
    {
        var date = TradingDayOf(instant);
        // The date is taken in market time, and the close is exclusive, so an instant exactly at
        // SessionClose is out of session.
        return IsTradingDay(date) && instant >= SessionOpen(date) && instant < SessionClose(date);
    }

    /// <summary>Walks back to the nearest preceding trading day.</summary>
    DateOnly PreviousTradingDay(DateOnly date)
    {
        // Starts one day back, so a trading day never returns itself. Loops until IsTradingDay is
        // true.
        var candidate = date.AddDays(-1);
        while (!IsTradingDay(candidate)) candidate = candidate.AddDays(-1);
        return candidate;
    }

    /// <summary>
    /// The last date settled by <paramref name="session"/>: the day before the next
    /// trading day after it, so the non-trading days that follow a session settle with it.
    /// </summary>
    DateOnly LastExpirySettledBy(DateOnly session)
    {
        // Example: a Friday session followed by a Monday trading day returns Sunday, so weekend
        // expiries settle with Friday.
        var next = session.AddDays(1);
        while (!IsTradingDay(next)) next = next.AddDays(1);
        return next.AddDays(-1); // the day before that first trading day
    }

    /// <summary>
    /// Composes a market-time timestamp for a trading day and a time-of-day (e.g. an
    /// option close). The offset is resolved for that date from the zone's rules.
    /// </summary>
    DateTimeOffset MarketTimeOfDay(DateOnly tradingDay, TimeOnly timeOfDay)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(MarketTimeZoneId);
        // The Unspecified kind makes GetUtcOffset read the value as zone time, and lets the
        // constructor accept an offset other than the machine's.
        var local = new DateTime(tradingDay.Year, tradingDay.Month, tradingDay.Day,
            timeOfDay.Hour, timeOfDay.Minute, timeOfDay.Second, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
}
