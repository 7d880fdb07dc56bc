using System.Net.Http;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// The request header set a request carries past the usual authorization.
/// </summary>
public static class FeedProxyHeaders
{
    /// <summary>The header a request carries when it is not on the critical path.</summary>
    public const string Priority = "X-ElsaLor-Priority";

    /// <summary>The value <see cref="Priority"/> carries for a warm-up request.</summary>
    public const string WarmingPriority = "warming";

    /// <summary>
    /// The switch that lets an urgent request take over a fetch the warm-up already started rather
    /// than wait behind it.
    /// </summary>
    public const string PromotesWarming = "X-ElsaLor-Promotes-Warming";

    /// <summary>
    /// Which part of an answer the caller reads.
    /// </summary>
    public const string Reads = "X-ElsaLor-Reads";

    /// <summary>
    /// The value <see cref="Reads"/> carries while a caller reads only the first date.
    /// </summary>
    public const string FirstDateOnly = "first-date";
}
