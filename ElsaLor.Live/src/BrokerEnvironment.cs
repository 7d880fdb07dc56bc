namespace ElsaLor.Live;

/// <summary>Paper or live.</summary>
public enum BrokerEnvironment
{
    /// <summary>
    /// Paper is the first member, so a default or unset value is Paper.
    /// </summary>
    Paper,
    Live,
}
