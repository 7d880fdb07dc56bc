namespace ElsaLor.Live;

/// <summary>Normative alert causes.</summary>
public enum LiveAlertReason
{
    /// <summary>A system error or disconnect with unknown or unconfirmed broker state.</summary>
    Fault,

    /// <summary>Trading was halted.</summary>
    Halt,
}
