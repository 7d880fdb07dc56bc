namespace ElsaLor.Data.ExtendedFeed;

/// <summary>Strike arithmetic for the feed's requests.</summary>
internal static class HistoryStrike
{
    /// <summary>A strike in thousandths of a dollar, the unit the requests' strike bands are kept in.</summary>
    internal static int ToMilli(decimal strike) => (int)Math.Round(strike * 1000m, MidpointRounding.AwayFromZero);

    /// <summary>The strike nearest the spot (the first of two as near), or null when there is none.</summary>
    internal static decimal? NearestTo(IEnumerable<decimal> strikes, decimal spot) =>
        strikes.Select(s => (decimal?)s).MinBy(s => Math.Abs(s!.Value - spot));
}
