namespace ElsaLor.Cli.Configuration;

/// <summary>Walks upward from a starting directory to the repository root (the folder holding <c>ElsaLor.slnx</c>).</summary>
internal static class RepoRoot
{
    public static string Find()
    {
        // The search starts from the application's base directory, not the current working
        // directory.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "ElsaLor.slnx")))
            dir = dir.Parent;

        // If no directory up to the filesystem root holds ElsaLor.slnx, the current working
        // directory is used.
        return dir?.FullName ?? Directory.GetCurrentDirectory();
    }
}
