using Microsoft.Extensions.Configuration;
using ElsaLor.Backtesting.Fills;
using ElsaLor.Contracts;
using ElsaLor.Core.Execution;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// Builds the typed <see cref="IFillModel"/> behind a <c>fill</c> selector. An unknown type, or settings that do not
/// bind, is refused up front so a typo fails before any data is read.
/// </summary>
public static class FillModelFactory
{
    /// <summary>Creates the fill model for an already-resolved specification.</summary>
    public static IFillModel Create(ComponentSpec fill)
    {
        // The name is trimmed and lowercased, so case and surrounding spaces do not affect which
        // model is chosen.
        switch (fill.Type.Trim().ToLowerInvariant())
        {
            // These two models take no settings, and any settings supplied for them are never
            // bound or checked.
            case "marketablelimit":
                return new MarketableLimitFillModel();
            case "midpoint":
                return new MidpointFillModel();
            case "slippage":
            {
                var settings = new SlippageSettings();
                // Unknown keys throw on bind. A missing Slippage key keeps 0.05, which fills 5% of
                // the way from the mid toward the crossing price.
                fill.Settings.Bind(settings, o => { o.ErrorOnUnknownConfiguration = true; });
                return new SlippageFillModel(settings.Slippage);
            }
            default:
                throw new RunRefusedException("UnknownFillModel",
                    "Unknown fill model '" + fill.Type + "'. Valid: MarketableLimit, Midpoint, Slippage.");
        }
    }
}

/// <summary>Settings of the fixed-spread-fraction slippage model.</summary>
public sealed class SlippageSettings
{
    /// <summary>The half-spread fraction a market order fills beyond the quote: 0 = the mid, 1 = the crossing price.</summary>
    public decimal Slippage { get; set; } = 0.05m;
}
