namespace ElsaLor.ErrorTracking;

using System;
using System.Threading.Tasks;

/// <summary>Optional global fallback for crashes nobody handled.</summary>
public static class UnhandledExceptions
{
    /// <summary>
    /// Caps how long a terminating crash blocks process exit while pending reports are flushed.
    /// </summary>
    private static readonly TimeSpan TerminatingFlush = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Hooks AppDomain/TaskScheduler so any stray exception is captured. Does
    /// nothing when the tracker is disabled. Terminating crashes get one short
    /// bounded flush.
    /// </summary>
    public static void ReportTo(ErrorTracker tracker, string component)
    {
        ArgumentNullException.ThrowIfNull(tracker);
        if (!tracker.IsEnabled)
        {
            return;
        }

        // Each call adds another pair of handlers, so calling this twice reports every crash
        // twice.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            OnUnhandled(tracker, component, e.ExceptionObject, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            tracker.Capture(component, e.Exception);
    }

    // Exposed for tests — the AppDomain/TaskScheduler events themselves can't
    // be raised on demand in-process.
    internal static void OnUnhandled(ErrorTracker tracker, string component, object exceptionObject, bool terminating)
    {
        // ExceptionObject can be any object, since non-CLS code may throw non-Exception values;
        // those are dropped.
        if (exceptionObject is not Exception e)
        {
            return;
        }

        tracker.Capture(component, e);
        // Only terminating crashes flush; otherwise the process keeps running and normal flushing
        // applies.
        if (terminating)
        {
            // AppDomain.UnhandledException handlers are synchronous-only, so
            // sync-over-async is deliberate here.
            tracker.FlushAsync(TerminatingFlush).GetAwaiter().GetResult();
        }
    }
}
