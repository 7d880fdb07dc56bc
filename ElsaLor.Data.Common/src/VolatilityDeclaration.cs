using ElsaLor.Contracts;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Data.Common;

/// <summary>
/// How a strategy's DefineHistory volatility request meets a VIX source. A request the deployment cannot
/// satisfy refuses the run.
/// </summary>
public static class VolatilityDeclaration
{
    /// <summary>The named cause an unsatisfiable declaration exits under.</summary>
    public const string UnavailableCause = "HistoryVolatilityIndexUnavailable";

    /// <summary>
    /// Refuses a request for a series no source supplies yet: Vix9D or Vix3M.
    /// </summary>
    public static void RequireSuppliable(HistorySpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // HasFlag refuses whenever the bit is set, whatever else the request combines with it.
        foreach (var (series, name) in new[] { (HistorySeries.Vix9D, "Vix9D"), (HistorySeries.Vix3M, "Vix3M") })
        {
            if (spec.Series.HasFlag(series))
                throw new RunRefusedException(UnavailableCause,
                    $"DefineHistory asked for {name}. No source supplies {name} yet; EvdeVel " +
                    $"rebuilds VIX only. Remove {name} from the declaration.");
        }
    }

    /// <summary>
    /// Every requested index answered by the declared source, or the run refuses with a message that says
    /// what was asked of what. The requested set is returned.
    /// </summary>
    public static IReadOnlySet<VolatilityIndex> Resolve(HistorySpec spec, IVolatilityIndexSource? source)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Vix9D and Vix3M are refused first, even when no source exists.
        RequireSuppliable(spec);
        // An empty request needs no source, so a null source passes and the empty set is returned.
        foreach (var requested in spec.VolatilityIndices)
        {
            if (source is null)
                throw new RunRefusedException(UnavailableCause,
                    $"DefineHistory asked for {requested}, but this deployment has no VIX source. " +
                    $"Remove {requested} from the declaration.");
            // Checked one index at a time, so the message names the first index the source lacks.
            if (!source.Supports(requested))
                throw new RunRefusedException(UnavailableCause,
                    $"DefineHistory asked for {requested}, but the VIX source in use ({source.Origin}) " +
                    $"does not supply {requested}. Remove {requested} from the declaration.");
        }
        return spec.VolatilityIndices;
    }
}
