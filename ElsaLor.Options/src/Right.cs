namespace ElsaLor.Options;

/// <summary>
/// An option's right. Calls sort before puts, which the chain's ordering relies on.
/// </summary>
public enum Right
{
    Call,
    Put,
}
