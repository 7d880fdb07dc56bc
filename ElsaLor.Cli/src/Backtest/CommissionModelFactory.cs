using Microsoft.Extensions.Configuration;
using ElsaLor.Contracts;
using ElsaLor.Core.Pricing;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// Builds the typed <see cref="ICommissionModel"/> behind a <c>commission</c> selector. An unknown type, or settings
/// that do not bind, is refused up front so a typo fails before any data is read.
/// </summary>
public static class CommissionModelFactory
{
    /// <summary>Creates the commission model for an already-resolved specification.</summary>
    public static ICommissionModel Create(ComponentSpec commission)
    {
        // The type name is trimmed and lowercased before matching, so " PerContract " also selects
        // this model. The error message still quotes the name as written.
        if (commission.Type.Trim().ToLowerInvariant() == "percontract")
        {
            var settings = new PerContractSettings();
            // ErrorOnUnknownConfiguration makes a misspelled key throw instead of being dropped
            // silently. If the PerContract key is absent, the 0.65 default stays.
            commission.Settings.Bind(settings, o => { o.ErrorOnUnknownConfiguration = true; });
            return new PerContractCommissionModel(settings.PerContract);
        }

        throw new RunRefusedException("UnknownCommissionModel",
            "Unknown commission model '" + commission.Type + "'. Valid: PerContract.");
    }
}

/// <summary>Settings of the per-contract cost model.</summary>
public sealed class PerContractSettings
{
    /// <summary>The flat cost per contract.</summary>
    public decimal PerContract { get; set; } = 0.65m;
}
