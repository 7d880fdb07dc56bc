using ElsaLor.Core.Calendars;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Live;

/// <summary>
/// The live implementation of <see cref="IVolatilityReadings"/>:
/// the app socket's own vol category, which arrives per-underlying,
/// is kept here as recent buffers. One underlying per live run, so a
/// buffer per index suffices.
/// </summary>
/// <remarks>
/// Two disciplines, the same two the historical source keeps
/// (<see cref="Backtesting.Plots.HistoricalVolatilityReadings"/>).
/// A reading is a daily statistic; one stamped outside the calendar's
/// session is before the open or after the close, and matching it to
/// a bar would be matching a statistic of a finished day into its own
/// morning. And <see cref="Latest"/> answers only for its own asking
/// instant, and only while it is the same session day as what that
/// instant answered — or there is no decision, nothing to look up.
/// The history source, backward-looking, answers the same "latest as
/// of this bar"; providing <see cref="Advance(DateTimeOffset)"/> is
/// how the live side says "now", and the driver calls it before every
/// dispatch with that entry's decision time. Until the first call
/// there is no "now", and every read answers nothing.
/// </remarks>
public sealed class LiveVolatilityReadings : IVolatilityReadings
{
    private readonly IReadOnlySet<VolatilityIndex> _declared;
    private readonly IExchangeCalendar _calendar;
    /// <summary>
    /// One lock covers both the buffers and the asking instant, so a read sees a buffer and a "now"
    /// that were current together.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<VolatilityIndex, List<VolatilityReading>> _recent = new();
    private const int Kept = 8;   // the daily cadence's burst plus margin
    private DateTimeOffset? _now;

    public LiveVolatilityReadings(
        IReadOnlySet<VolatilityIndex> declared,
        IExchangeCalendar calendar)
    {
        _declared = declared;
        _calendar = calendar;
    }

    public IReadOnlySet<VolatilityIndex> Declared => _declared;

    /// <summary>
    /// Adds a reading the socket delivered. Out-of-order arrivals are
    /// dropped; a reading on the same instant as the newest is kept
    /// beside it; each buffer holds the last <see cref="Kept"/>
    /// readings.
    /// </summary>
    /// <remarks>
    /// Two drops:
    /// <list type="bullet">
    /// <item><description>
    /// a non-positive value is a gap marker, not a reading — IBKR's
    /// dashes and the mapper's NaN both mean there is nothing to
    /// record, and admitting one would strand the previous good
    /// reading forever under the drop rule above;
    /// </description></item>
    /// <item><description>
    /// an out-of-session instant is a statistic of a finished day and
    /// matches no bar.
    /// </description></item>
    /// </list>
    /// Both dropped silently: a dropped reading of the *subscribed*
    /// index surfaces as the staleness alert through the strategy's
    /// own read, not as this delegate's logging.
    /// </remarks>
    public void Record(VolatilityReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        // Recording an undeclared index does nothing and says nothing, whereas asking Latest for
        // one throws. Only declared indexes ever get a buffer.
        if (!_declared.Contains(reading.Index) || reading.Value <= 0m)
        {
            return;
        }

        // A reading with no session day matches no decision instant —
        // drop it at the door rather than buffer it for the eight-deep
        // scan to find nothing.
        if (!_calendar.IsInSession(reading.AsOf))
        {
            return;
        }

        lock (_gate)
        {
            if (!_recent.TryGetValue(reading.Index, out var buffer))
            {
                // Sized Kept + 1 because the add happens before the trim, so the list peaks at
                // nine entries and never has to regrow.
                _recent[reading.Index] = buffer = new List<VolatilityReading>(Kept + 1);
            }

            // Socket order, not index order: a lagging read of an
            // earlier instant would make the buffer lie about which
            // instant is latest — the ordering invariant the historical
            // reader pins. Dropping it preserves the invariant and the
            // live picture (the stream keeps going).
            if (buffer.Count > 0 && reading.AsOf < buffer[buffer.Count - 1].AsOf)
            {
                return;
            }

            // The out-of-order comparison above is strict, so a reading on the same instant as the
            // newest is appended after it. Latest then returns the later arrival of the two.
            buffer.Add(reading);
            if (buffer.Count > Kept)
            {
                // Evicts the oldest. The ninth accepted reading pushes out the first, leaving
                // eight, all still in non-decreasing AsOf order.
                buffer.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Defines "now" for the strategy's reads — the driver calls this
    /// before each dispatch with that entry's decision time.
    /// </summary>
    public void Advance(DateTimeOffset now)
    {
        lock (_gate)
        {
            // There is no monotonic check here: an earlier instant is taken as given, and Latest
            // then answers for that instant.
            _now = now;
        }
    }

    /// <summary>
    /// The newest reading at or before "now". Throws on an
    /// undeclared index — the same code-visible failure the
    /// historical source and <c>BacktestExecutionView</c>'s stubs
    /// raise for an index never subscribed.
    /// </summary>
    public VolatilityReading? Latest(VolatilityIndex index)
    {
        if (!_declared.Contains(index))
        {
            throw VolatilityReadings.NotDeclared(index);
        }

        lock (_gate)
        {
            if (_now is not DateTimeOffset now || !_recent.TryGetValue(index, out var buffer))
            {
                return null;   // no decision instant yet, or the socket has not answered yet
            }

            // Scans newest first. The buffer is in non-decreasing AsOf order, so the first entry
            // at or before now is the latest one, and entries stamped after now are skipped.
            for (int i = buffer.Count - 1; i >= 0; i--)
            {
                // Only this first match is tested for its session day. Every entry before it is no
                // later, so if this one belongs to an earlier day, so do they, and null is the
                // right answer.
                if (buffer[i].AsOf <= now)
                {
                    // Answers only for the session that *is* now. A
                    // reading from an earlier day must not answer a
                    // decision inside a later one, or "latest" silently
                    // means "whatever the last socket delivery was"
                    // instead of reporting the gap.
                    return _calendar.TradingDayOf(buffer[i].AsOf) == _calendar.TradingDayOf(now)
                        ? buffer[i]
                        : null;
                }
            }

            return null;   // every buffered reading is in the future
        }
    }
}
