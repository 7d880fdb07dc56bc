namespace ElsaLor.Live;

/// <summary>
/// Loads the broker document and secret from the environment at startup.
///
/// The URL and fingerprint live in <see cref="SettingsVariable"/>, which is
/// configuration — inspectable, and not expected to change between deployments.
/// The account identifier and password live in <see cref="SecretVariable"/>,
/// and nowhere else: not in the repository, not in a file, not on the command
/// line.
///
/// A missing or blank settings variable yields an empty JSON document; a missing
/// or blank secret yields no secret.
/// </summary>
public static class BrokerCredentials
{
    public const string SettingsVariable = "ELSALOR_BROKER_SETTINGS";
    public const string SecretVariable = "ELSALOR_BROKER_SECRET";

    /// <summary>
    /// Taking the lookup as a delegate lets tests pass their own values instead of touching the
    /// process environment.
    /// </summary>
    public static (string Settings, BrokerSecret? Secret) FromEnvironment(Func<string, string?> env)
    {
        var settings = env(SettingsVariable);
        var secret = env(SecretVariable);
        // Whitespace-only values count as unset. "{}" keeps the settings a parseable, empty JSON
        // object rather than null.
        return (string.IsNullOrWhiteSpace(settings) ? "{}" : settings,
                string.IsNullOrWhiteSpace(secret) ? null : new BrokerSecret(secret));
    }
}

/// <summary>
/// A value that is deliberately awkward to print. The account password must
/// never reach a Serilog file sink or the operator's console; wrapping it here
/// makes the compiler the reviewer.
/// </summary>
public sealed class BrokerSecret
{
    public BrokerSecret(string value) => Value = value;
    public string Value { get; }
    /// <summary>
    /// Only formatting the wrapper itself is masked. Reading Value directly still yields the plain
    /// password.
    /// </summary>
    public override string ToString() => "***";
}
