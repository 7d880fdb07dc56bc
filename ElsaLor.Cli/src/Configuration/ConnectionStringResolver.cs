namespace ElsaLor.Cli.Configuration;

/// <summary>
/// Resolves the Timescale connection string. An explicit override (the <c>--connection</c>
/// flag) wins. Otherwise, <c>ELSALOR_TIMESCALE_DB</c> and then
/// <c>ELSALOR_TIMESCALE_READONLY_DB</c> are tried in turn. For each key, the
/// environment variable is checked first and then the repo-root <c>.env</c> entry. Blank
/// values are skipped, and so are values that still hold the <c>CHANGE_ME</c> placeholder.
/// </summary>
internal static class ConnectionStringResolver
{
    /// <summary>
    /// Order matters: the read-write key is tried before the read-only one.
    /// </summary>
    private static readonly string[] Keys = ["ELSALOR_TIMESCALE_DB", "ELSALOR_TIMESCALE_READONLY_DB"];

    /// <param name="connectionOverride">An explicit connection string (may be null or empty).</param>
    /// <param name="repoRoot">Directory holding the <c>.env</c> file; defaults to <see cref="RepoRoot.Find"/>.</param>
    /// <param name="envLookup">Environment-variable reader; defaults to <see cref="Environment.GetEnvironmentVariable(string)"/>. Injected for tests.</param>
    public static string Resolve(string? connectionOverride, string? repoRoot = null, Func<string, string?>? envLookup = null)
    {
        // The override passes the same placeholder check, so an override holding CHANGE_ME falls
        // through to the environment.
        if (Usable(connectionOverride))
            return connectionOverride!;

        var read = envLookup ?? Environment.GetEnvironmentVariable;
        string root = repoRoot ?? RepoRoot.Find();

        foreach (string key in Keys)
        {
            string? env = read(key);
            if (Usable(env))
                return env!;

            // Per key, the environment wins over .env. A .env entry for the first key still beats
            // an environment variable for the second.
            if (EnvFile.TryGet(root, key, out string? fromFile) && Usable(fromFile))
                return fromFile!;
        }

        throw new InvalidOperationException(
            "No TimescaleDB connection string found. Provide one of: the --connection argument, the "
            + "ELSALOR_TIMESCALE_DB environment variable, or a ELSALOR_TIMESCALE_DB entry in "
            + Path.Combine(root, ".env") + ". (The read-only key ELSALOR_TIMESCALE_READONLY_DB is also accepted.)");
    }

    /// <summary>
    /// The placeholder test is a case-sensitive substring match: any value containing CHANGE_ME
    /// anywhere is skipped.
    /// </summary>
    private static bool Usable(string? v) => !string.IsNullOrWhiteSpace(v) && !v.Contains("CHANGE_ME");
}
