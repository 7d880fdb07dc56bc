using ElsaLor.Core.Calendars;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Backtesting;

/// <summary>
/// A backtest's view of declared volatility, advanced once per tick and never ahead
/// of it (DESIGN.md §5, §6).
/// </summary>
/// <remarks>
/// <para>
/// Each index gets a cursor into its own series, advanced past everything whose
/// timestamp has come and held there. No ordered dictionary and no linear scan on
/// every tick: the tick that crosses a boundary is the one that sees it.
/// </para>
/// <para>
/// A tick before the first reading yields null, per
/// <see cref="IVolatilityReadings.Latest"/> -- a backtest that begins before the
/// declared chain begins (DESIGN.md §9.1) can ask, and an exception there would be
/// indistinguishable from a strategy reading volatility that was never declared.
/// </para>
/// <para>
/// A reading whose trading day is not today yields null as well: yesterday's close is
/// not "volatility now", however recently it arrived, and a strategy that checks only
/// "is there a reading" would otherwise trade on one whose day had passed.
/// </para>
/// </remarks>
internal sealed class VolatilityAsOf : IVolatilityReadings
{
    private readonly IExchangeCalendar _calendar;
    private readonly Dictionary<VolatilityIndex, Track> _tracks = [];

    private DateOnly? _today;

    public VolatilityAsOf(DeclaredVolatility declared, IExchangeCalendar calendar)
    {
        _calendar = calendar;
        foreach (VolatilityIndex index in declared.Indices)
        {
            // Sorting by time is what lets the cursor only ever move forward in Advance.
            VolatilityReading[] readings =
            [
                .. declared.Readings.Where(r => r.Index == index).OrderBy(r => r.AsOf),
            ];
            _tracks[index] = new Track
            {
                Readings = readings,
                Days = [.. readings.Select(r => calendar.TradingDayOf(r.AsOf))],
            };
        }
    }

    public void Advance(DateTimeOffset now)
    {
        // Today's trading day is taken from the tick, so a reading from an earlier day stops
        // counting as current on the first tick of a new day.
        _today = _calendar.TradingDayOf(now);
        // Each cursor stops at the first reading after now; readings at exactly now count as
        // arrived. Ticks must not go backwards, because the cursor never retreats.
        foreach (Track track in _tracks.Values)
            while (track.Next < track.Readings.Length && track.Readings[track.Next].AsOf <= now)
                track.Next++;
    }

    public VolatilityReading? Latest(VolatilityIndex index)
    {
        // An index that was never declared is an error, unlike one declared but without a reading
        // yet, which yields null.
        if (!_tracks.TryGetValue(index, out Track? track)) throw VolatilityReadings.NotDeclared(index);
        // Null before any Advance call, and before the first reading of the index arrives.
        if (_today is not { } today || track.Next == 0) return null;
        // Only the latest arrived reading is checked; an older one from today cannot be behind it,
        // because the readings are sorted by time.
        return track.Days[track.Next - 1] == today ? track.Readings[track.Next - 1] : null;
    }

    private sealed class Track
    {
        public int Next;
        public required VolatilityReading[] Readings { get; init; }

        /// <summary>Parallel to <see cref="Readings"/>, resolved once rather than re-resolved every tick.</summary>
        public required DateOnly[] Days { get; init; }
    }
}
