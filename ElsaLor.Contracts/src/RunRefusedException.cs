namespace ElsaLor.Contracts;

/// <summary>
/// A run that cannot be started as asked, refused before the broker or either runner was
/// reached. Carries the stable cause token the rest of the system reasons over. An
/// <see cref="ArgumentException"/> through and through, so a caller that never heard of
/// the token still names the refusal.
/// </summary>
public sealed class RunRefusedException : ArgumentException
{
    /// <summary>The stable cause token.</summary>
    public string Cause { get; }

    public RunRefusedException(string cause, string message)
        : base(message)
    {
        Cause = cause;
    }

    /// <summary>
    /// Passes paramName to ArgumentException so ParamName names the refused argument. Cause is
    /// stored as given in both overloads, unchecked.
    /// </summary>
    public RunRefusedException(string cause, string message, string paramName)
        : base(message, paramName)
    {
        Cause = cause;
    }
}
