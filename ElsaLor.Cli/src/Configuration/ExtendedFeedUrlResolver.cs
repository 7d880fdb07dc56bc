namespace ElsaLor.Cli.Configuration;

/// <summary>
/// Resolves the Extended feed URL. An explicit override (the <c>--feed-url</c> flag) wins.
/// After that come the <c>ELSALOR_EXTENDED_FEED_URL</c> environment variable and then
/// the repo-root <c>.env</c> file. Sibling of <see cref="ConnectionStringResolver"/>.
/// </summary>
internal static class ExtendedFeedUrlResolver
{
    private const string Key = "ELSALOR_EXTENDED_FEED_URL";

    /// <param name="urlOverride">An explicit URL (may be null or empty).</param>
    /// <param name="repoRoot">Directory holding the <c>.env</c> file; defaults to <see cref="RepoRoot.Find"/>.</param>
    /// <param name="envLookup">Environment-variable reader; defaults to <see cref="Environment.GetEnvironmentVariable(string)"/>. Injected for tests.</param>
    public static string Resolve(string? urlOverride, string? repoRoot = null, Func<string, string?>? envLookup = null)
    {
        // Unlike the connection string, there is no placeholder check here: any non-blank value is
        // used as is.
        if (Usable(urlOverride))
            return urlOverride!;

        var read = envLookup ?? Environment.GetEnvironmentVariable;
        // The root is resolved even when an environment value wins, because the error message
        // below needs the .env path.
        string root = repoRoot ?? RepoRoot.Find();

        string? env = read(Key);
        if (Usable(env))
            return env!;

        // The environment variable is checked before .env, so it wins when both are set.
        if (EnvFile.TryGet(root, Key, out string? fromFile) && Usable(fromFile))
            return fromFile!;

        throw new InvalidOperationException(
            $"No extended feed URL found. Provide one of: the --feed-url argument, the {Key} " +
            $"environment variable, or a {Key} entry in {Path.Combine(root, ".env")}.");
    }

    private static bool Usable(string? v) => !string.IsNullOrWhiteSpace(v);
}
