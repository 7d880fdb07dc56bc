namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>Reports progress by calling the given action directly, on the reporting thread.</summary>
internal sealed class LiveProgressReporter : IProgress<LiveProgress>
{
    private readonly Action<LiveProgress> on;

    public LiveProgressReporter(Action<LiveProgress> on)
    {
        this.on = on;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the action synchronously without posting to a captured
    /// context, so the action must tolerate the reporting thread.
    /// </summary>
    public void Report(LiveProgress value) => on(value);
}
