using ElsaLor.Options;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// The symbol the market-data service serves each root under: SPX is requested as SPXW, every other root
/// under its own name.
/// </summary>
public static class FeedRootMap
{
    /// <summary>
    /// The root a request for a declared root is sent with.
    /// </summary>
    public static Root WireRoot(Root declared) => declared == Root.SPX ? Root.SPXW : declared;

    /// <summary>The symbol a declared root's requests are stamped with to the market data service.</summary>
    public static string WireSymbol(Root declared) => WireRoot(declared).ToString();

    /// <summary>True when the root a request for this declared root is sent with is AM-settled.</summary>
    public static bool WireRootIsAmSettled(Root declared) => WireRoot(declared).IsAmSettled;
}
