using System;
using System.Reflection;
using System.Threading.Tasks;
using Sentry;

namespace ElsaLor.Cli.Observability;

/// <summary>
/// Sentry.io error reporting for the headless CLI: init once at start, flush before exit,
/// capture unhandled exceptions with run context, and never send PII.
///
/// Inert when no DSN is set - SentrySdk.Init is skipped and nothing is installed.
/// </summary>
public static class CliSentry
{
    /// <summary>How long to wait (synchronously) for queued events to flush before exit.</summary>
    public static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Initialise Sentry. Returns null when the DSN is unset (reporting off → nothing to dispose). Otherwise the hub lives for the process; the caller MUST await <see cref="FlushAsync"/> before exit to ship the last events.</summary>
    public static IDisposable? Init(string dsn, string environment)
    {
        if (string.IsNullOrWhiteSpace(dsn))
        {
            return null;
        }

        return SentrySdk.Init(o => Configure(o, dsn, environment));
    }

    internal static void Configure(SentryOptions o, string dsn, string environment)
    {
        o.Dsn = dsn;
        // Release falls back to "unknown" when the assembly carries no informational version, so
        // events always have a release value.
        o.Release = typeof(CliApp).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        // A blank or whitespace environment is reported as "production" rather than sent empty.
        o.Environment = string.IsNullOrWhiteSpace(environment) ? "production" : environment;
        o.SendDefaultPii = false;
        o.TracesSampleRate = 0;       // error reporting only; no performance tracing
        o.Debug = false;
        o.AutoSessionTracking = false;
        // Global mode keeps one scope for the whole process, which suits a single-run CLI.
        o.IsGlobalModeEnabled = true; // CliSentry.Capture uses SentrySdk.CaptureException

        // Explicit PII defence: CLI capture sets no user context, but we
        // still null any user id an event might carry before send.
        o.SetBeforeSend(e =>
        {
            // Runs on every outgoing event, so this also clears an id set by any other code path.
            e.User.Id = null;
            return e;
        });
    }

    /// <summary>Flush queued events before process exit. Bounded by <see cref="FlushTimeout"/> so a Sentry outage can never hang CLI shutdown.</summary>
    public static Task FlushAsync()
    {
        // Returns once the queue drains or the timeout passes, whichever comes first; calling it
        // when Init returned null does no harm.
        return SentrySdk.FlushAsync(FlushTimeout);
    }

    /// <summary>Report an unhandled exception with the current run/strategy context as Sentry tags.</summary>
    public static void Capture(System.Exception ex, string? runId, string? strategyType)
    {
        SentrySdk.CaptureException(ex, scope =>
        {
            scope.User.Id = null; // PII defence: no operator/account identity via scope
            // Blank ids are skipped instead of tagged, so events never carry empty run_id or
            // strategy_type tags.
            if (!string.IsNullOrWhiteSpace(runId)) scope.SetTag("run_id", runId!);
            if (!string.IsNullOrWhiteSpace(strategyType)) scope.SetTag("strategy_type", strategyType!);
        });
    }
}
