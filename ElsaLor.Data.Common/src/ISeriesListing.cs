using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>When an expiry's series began to be listed for trading.</summary>
public interface ISeriesListing
{
    /// <summary>The first day any of the expiry's series traded, or null if unknown.</summary>
    Task<DateOnly?> FirstQuotedAsync(Root root, DateOnly expiry, CancellationToken ct);
}
