namespace ElsaLor.Cli.Configuration;

/// <summary>Where a run's volatility index comes from.</summary>
public enum VixSourceKind
{
    /// <summary>The index rebuilt from feed history.</summary>
    Rebuilt = 0
}
