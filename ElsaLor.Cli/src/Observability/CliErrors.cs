using ElsaLor.ErrorTracking;

namespace ElsaLor.Cli.Observability;

/// <summary>
/// CLI error-tracking wiring. Watches the backtest process: an unhandled crash, or a failed
/// command.
///
/// Disabled unless <see cref="TokenVariable"/> names a project. Shares the API's token and host
/// variables, so one hosted project covers the whole product.
/// </summary>
public static class CliErrors
{
    /// <summary>
    /// Tag identifying this process among captures in the shared project.
    /// </summary>
    public const string Component = "cli";

    /// <summary>Reuses the API's variables so one project covers the whole product.</summary>
    public const string TokenVariable = "ELSALOR_POSTHOG_KEY";
    /// <summary>
    /// An unset or empty host falls back to the EU ingestion host, and an unset or empty
    /// environment falls back to "production".
    /// </summary>
    public const string HostVariable = "ELSALOR_POSTHOG_HOST";
    public const string EnvironmentVariable = "ELSALOR_ERROR_TRACKING_ENVIRONMENT";

    /// <summary>Run id stamped on captures made by the process.</summary>
    public const string RunIdVariable = "ELSALOR_RUN_ID";

    /// <summary>
    /// Builds settings from environment lookups. <paramref name="env"/> returns null for an unset
    /// variable; tests pass a dictionary here.
    /// </summary>
    public static ErrorTrackingSettings SettingsFrom(Func<string, string?> env) => new()
    {
        ProjectToken = env(TokenVariable) ?? "",
        Host = env(HostVariable) is { Length: > 0 } host ? host : "https://eu.i.posthog.com",
        Environment = env(EnvironmentVariable) is { Length: > 0 } e ? e : "production",
        Release = ErrorTrackingSettings.ReleaseOf(typeof(CliApp).Assembly),
    };

    /// <summary>Stamps the run and strategy on a capture, mirroring what the API stamps on spans.</summary>
    public static void Capture(Exception ex, string? runId, string? strategyType)
    {
        Dictionary<string, object>? extra = null;
        // Extra properties are allocated only when there is something to add, so a capture with
        // neither value passes null.
        if (!string.IsNullOrWhiteSpace(runId)) (extra ??= new())["run_id"] = runId;
        if (!string.IsNullOrWhiteSpace(strategyType)) (extra ??= new())["strategy_type"] = strategyType;
        ErrorTracker.Current.Capture(Component, ex, null, extra);
    }
}
