namespace ElsaLor.Options;

/// <summary>
/// A strategy that takes orders from the operator. <see cref="Enqueue"/> is called from the
/// control channel's thread, so an implementation queues the command for its own.
/// </summary>
public interface IOperatorOrderSink
{
    void Enqueue(OperatorCommand command);
}
