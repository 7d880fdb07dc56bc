using ElsaLor.ErrorTracking;

namespace ElsaLor.Cli.Observability;

public static class CliProcess
{
    /// <summary>
    /// Runs <paramref name="run"/> under a freshly installed error tracker, and records failures.
    ///
    /// A catch (not only the UnhandledException hook) so the exit code survives: the hook fires
    /// first but cannot change it. The factory is injectable so tests can swap in a fake.
    /// </summary>
    public static async Task<int> RunAsync(
        Func<string, string?> env,
        Func<Task<int>> run,
        Func<ErrorTrackingSettings, ErrorTracker>? create = null)
    {
        // The tracker is built from settings before run starts, so crashes inside run are
        // captured.
        var tracker = (create ?? (s => ErrorTracker.Create(s, null)))(CliErrors.SettingsFrom(env));
        ErrorTracker.Install(tracker);
        UnhandledExceptions.ReportTo(tracker, "cli");

        try
        {
            return await run();
        }
        catch (Exception ex)
        {
            // The capture is recorded before rethrowing, and finally then disposes the tracker,
            // which gives it a chance to flush before exit.
            CliErrors.Capture(ex, env(CliErrors.RunIdVariable), null);
            throw;
        }
        finally
        {
            await tracker.DisposeAsync();
            // Restores the disabled tracker so no later capture reaches the disposed instance.
            ErrorTracker.Install(ErrorTracker.Disabled);
        }
    }
}
