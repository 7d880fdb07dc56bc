namespace ElsaLor.Live;

/// <summary>
/// Raised when the account's loss crosses the ceiling configured for it.
/// </summary>
public sealed class LiveLimitBreachedException(string message) : Exception(message);
