namespace ElsaLor.Live;

/// <summary>
/// A notification the engine wants delivered to whoever is running it. Which
/// medium carries it — a log file, a console window, an email, a phone — is not
/// the engine's concern; it raises and moves on (ADR-0005).
/// </summary>
/// <param name="Reason">What it is.</param>
/// <param name="Message">One line, for a human.</param>
/// <param name="OpenPositions">Human-readable, one per entry.</param>
/// <param name="WorkingOrders">Open tickets the account still carries. A
/// decision that fails validation or is rejected by a limit never reached the
/// broker, so this is where a surviving ticket shows up — and a reconciliation
/// alert with an empty list here means what it says: the ledger genuinely
/// diverged, not that an order was merely in flight.</param>
public sealed record LiveAlert(
    LiveAlertReason Reason,
    string Message,
    IReadOnlyList<string> OpenPositions,
    IReadOnlyList<string> WorkingOrders);
