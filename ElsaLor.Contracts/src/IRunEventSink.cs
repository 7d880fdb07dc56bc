namespace ElsaLor.Contracts;

/// <summary>
/// Receives one run's events, in order, as they happen. Implementations own their own
/// thread-safety — the runner calls this from whatever thread owns the run.
/// </summary>
public interface IRunEventSink
{
    /// <summary>
    /// Receives one event. The concrete type doubles as the event's tag.
    /// </summary>
    void Write(object evt);
}
