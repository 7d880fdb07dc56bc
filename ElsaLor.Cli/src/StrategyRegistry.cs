using System.Text.Json;
using Microsoft.Extensions.Configuration;
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;
using ElsaLor.Strategies.Compilation;
using ElsaLor.Strategies.Diagnostics;
using ElsaLor.Strategies.Generic;

namespace ElsaLor.Cli;

/// <summary>
/// The realized strategy set: <see cref="IStrategy"/> instance + its effective settings.
/// </summary>
public sealed record StrategyBinding(IStrategy Strategy, object EffectiveSettings);

/// <summary>
/// Small closed registry of strategies the runner can load by name, for the non-Csharp
/// <c>strategy.type</c> forms. Intentionally not reflection-by-name.
/// </summary>
public static class StrategyRegistry
{
    /// <summary>Create a strategy instance by type with its bound, validated settings.</summary>
    /// <param name="strategy">Strategy component spec.</param>
    /// <exception cref="RunRefusedException">
    /// Thrown when the type is unknown or when a <c>csharp</c> strategy has no source.
    /// </exception>
    public static StrategyBinding Create(ComponentSpec strategy)
    {
        // Trimmed and lower-cased, so " Generic " and "GENERIC" both match; the refusal message
        // still echoes the type as given.
        string type = strategy.Type.Trim().ToLowerInvariant();
        switch (type)
        {
            case "brokerdiag":
            {
                var p = new BrokerDiagnosticsParams();
                // The binder adds a bound array's items to the default's: named roots replace it.
                if (strategy.Settings.GetSection("roots").Exists()) p.Roots = [];
                // The bind fails on any unknown settings key.
                strategy.Settings.Bind(p, o => o.ErrorOnUnknownConfiguration = true);
                // The same params instance is given to the strategy and reported as its effective
                // settings.
                return new StrategyBinding(new BrokerDiagnostics(p), p);
            }
            case "manual":
            {
                var p = new ManualTradingParams();
                if (strategy.Settings.GetSection("roots").Exists()) p.Roots = [];
                strategy.Settings.Bind(p, o => o.ErrorOnUnknownConfiguration = true);
                return new StrategyBinding(new ManualTrading(p), p);
            }
            case "generic":
            {
                // Generic settings are parsed from the raw settings JSON by FromJson rather than
                // by the configuration binder used above.
                var cfg = GenericStrategyConfig.FromJson(strategy.SettingsJson);
                return new StrategyBinding(new GenericStrategy(cfg), cfg);
            }
            case "csharp":
            {
                // A null settings JSON, a missing "source" key or a non-string value all become an
                // empty string, so each one is refused below.
                string source = strategy.SettingsJson is { } json
                                && json.TryGetProperty("source", out var s)
                                && s.ValueKind == JsonValueKind.String
                        ? s.GetString()!
                        : "";
                if (string.IsNullOrWhiteSpace(source))
                {
                    throw new RunRefusedException(
                        "CsharpStrategyHasNoSource",
                        "strategy.settings.source is required and must be a non-empty string for type 'csharp'.");
                }
                var compiled = new StrategyCompiler().CompileAndLoad(source);
                // Effective settings here hold only the compiled type's full name, not the source
                // text.
                return new StrategyBinding(compiled, new { compiled.GetType().FullName });
            }
            default:
                throw new RunRefusedException(
                    "UnknownStrategyType",
                    $"Unknown strategy '{strategy.Type}'. Valid: BrokerDiag, Manual, Generic, Csharp.");
        }
    }

    /// <summary>
    /// A strategy whose settings consult the economic-event set must refuse cleanly when none
    /// is supplied, never fail open. Called right after <see cref="Create"/>.
    /// </summary>
    /// <param name="binding">Bound strategy.</param>
    /// <param name="spec">Required run request.</param>
    /// <exception cref="RunRefusedException">
    /// <c>economic_events_missing</c> when the strategy uses economic events and the run
    /// request carries none.
    /// </exception>
    public static void RequireEconomicEvents(StrategyBinding binding, RunSpec spec)
    {
        // Only a generic config can trigger this refusal; other strategy types pass even without
        // events. Only a null calendar is refused, so an empty, non-null one passes.
        if (binding.EffectiveSettings is GenericStrategyConfig cfg
            && cfg.UsesEconomicEvents
            && spec.EconomicEvents is null)
        {
            throw new RunRefusedException(
                "economic_events_missing",
                "This strategy uses event settings, but the run was given no event calendar. Update EvdeVel and launch again.");
        }
    }
}
