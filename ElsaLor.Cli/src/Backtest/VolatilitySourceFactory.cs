using ElsaLor.Cli.Configuration;
using ElsaLor.Core.Calendars;
using ElsaLor.Data.Common;
using ElsaLor.Data.ExtendedFeed;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// Builds the <see cref="IVolatilityIndexSource"/> for a <see cref="VixSourceKind"/>: <see cref="VixSourceKind.Rebuilt"/>
/// returns the <see cref="RebuiltVixSource"/>. <paramref name="progress"/> reports the rebuild's downloads and may be
/// <c>null</c>.
/// </summary>
internal static class VolatilitySourceFactory
{
    internal static IVolatilityIndexSource Create(
        VixSourceKind kind,
        IFeedHttpClient client,
        IExchangeCalendar calendar,
        IProgress<HistoryFetchProgress>? progress)
    {
        // Each VixSourceKind member needs a case here. A member without one throws
        // ArgumentOutOfRangeException.
        switch (kind)
        {
            case VixSourceKind.Rebuilt:
                // The progress argument is passed through unchanged, including when it is null.
                return new RebuiltVixSource(client, calendar, progress);
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown VIX source.");
        }
    }
}
