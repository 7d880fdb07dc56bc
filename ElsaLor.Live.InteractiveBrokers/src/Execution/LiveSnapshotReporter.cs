namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>Reports snapshots by calling the given action directly, on the reporting thread.</summary>
internal sealed class LiveSnapshotReporter : IProgress<LiveSnapshot>
{
    private readonly Action<LiveSnapshot> on;

    public LiveSnapshotReporter(Action<LiveSnapshot> on)
    {
        this.on = on;
    }

    /// <summary>
    /// This runs synchronously on the caller's thread, so a slow action delays whoever reports the
    /// snapshot.
    /// </summary>
    public void Report(LiveSnapshot value) => on(value);
}
