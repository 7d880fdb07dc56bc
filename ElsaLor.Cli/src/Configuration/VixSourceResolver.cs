namespace ElsaLor.Cli.Configuration;

/// <summary>
/// Resolves the VIX source. The <c>ELSALOR_VIX_SOURCE</c> environment variable wins,
/// then the repo-root <c>.env</c>, and otherwise the default
/// (<see cref="VixSourceKind.Rebuilt"/>). Sibling of <see cref="ConnectionStringResolver"/>.
/// </summary>
internal static class VixSourceResolver
{
    public const string Key = "ELSALOR_VIX_SOURCE";

    /// <param name="repoRoot">Directory holding the <c>.env</c> file; defaults to <see cref="RepoRoot.Find"/>.</param>
    /// <param name="envLookup">Environment-variable reader; defaults to <see cref="Environment.GetEnvironmentVariable(string)"/>. Injected for tests.</param>
    public static VixSourceKind Resolve(string? repoRoot = null, Func<string, string?>? envLookup = null)
    {
        var read = envLookup ?? Environment.GetEnvironmentVariable;
        string? value = read(Key);
        // A blank environment value falls back to .env, just like an unset one.
        if (string.IsNullOrWhiteSpace(value))
            value = EnvFile.TryGet(repoRoot ?? RepoRoot.Find(), Key, out string? fromFile) ? fromFile : null;

        // Unset in both places gives Rebuilt.
        if (string.IsNullOrWhiteSpace(value))
            return VixSourceKind.Rebuilt;

        // Only "rebuilt" is accepted, in any case and with surrounding spaces. Every other value,
        // including "raw", throws instead of falling back to the default.
        return value.Trim().ToLowerInvariant() switch
        {
            "rebuilt" => VixSourceKind.Rebuilt,
            _ => throw new InvalidOperationException(
                $"{Key} is '{value.Trim()}'; the accepted values are: rebuilt."),
        };
    }
}
