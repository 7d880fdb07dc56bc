/*
 * Scans the .env file under a directory for one key and returns the value from the first matching
 * line, or false when the file or the key is missing.
 */
namespace ElsaLor.Cli.Configuration;

/// <summary>Minimal KEY=VALUE reader over a <c>.env</c> file (comments/blank lines skipped, optional surrounding quotes stripped).</summary>
internal static class EnvFile
{
    public static bool TryGet(string repoRoot, string key, out string? value)
    {
        value = null;
        string path = Path.Combine(repoRoot, ".env");
        if (!File.Exists(path))
            return false;

        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            int eq = line.IndexOf('=');
            // Skips lines with no '=' or an empty key, such as "=x".
            if (eq <= 0)
                continue;

            if (line[..eq].Trim() != key)
                continue;

            // For KEY = "abc" this yields abc.
            value = line[(eq + 1)..].Trim().Trim('"').Trim('\'');
            return true;
        }

        return false;
    }
}
