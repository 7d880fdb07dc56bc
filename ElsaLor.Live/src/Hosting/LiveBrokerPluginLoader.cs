using System.Reflection;
using System.Runtime.Loader;

namespace ElsaLor.Live.Hosting;

/// <summary>
/// Loads a broker adapter from a plugin directory by broker-type key.
/// Each plugin lives alongside its third-party dependencies and
/// is loaded in an isolated <see cref="PluginLoadContext"/>; a plugin built against a
/// different version of the trading engine fails to load with
/// <see cref="LiveBrokerPluginException"/> rather than crashing the live process.
/// </summary>
public static class LiveBrokerPluginLoader
{
    private const string PluginSearchPattern = "ElsaLor.Live.*.dll";

    /// <summary>
    /// Searches the conventional plugin locations beside the host executable —
    /// <c>plugins/</c> for a packaged release and the flat application
    /// directory for a development build — and returns the first runner whose
    /// <see cref="ILiveBrokerRunner.BrokerType"/> matches.
    /// </summary>
    public static ILiveBrokerRunner? TryLoad(string brokerType)
    {
        LiveBrokerPluginException? failure = null;
        foreach (var directory in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "plugins"),
            AppContext.BaseDirectory,
        })
        {
            try
            {
                var found = LoadFromDirectory(directory, brokerType);
                if (found is not null) return found;
            }
            catch (LiveBrokerPluginException ex)
            {
                // Only the first failure is kept, and a later directory with a match still wins
                // over it.
                failure ??= ex;
            }
        }
        // Thrown only when no directory produced a matching runner.
        if (failure is not null) throw failure;
        return null;
    }

    internal static ILiveBrokerRunner? LoadFromDirectory(string dir, string brokerType)
    {
        if (!Directory.Exists(dir)) return null;
        LiveBrokerPluginException? failure = null;
        foreach (var dll in Directory.EnumerateFiles(dir, PluginSearchPattern))
        {
            // Shared contract assemblies are never plugins, even when their file name fits the
            // search pattern.
            if (PluginLoadContext.IsShared(Path.GetFileNameWithoutExtension(dll))) continue;
            IReadOnlyList<ILiveBrokerRunner> runners;
            try { runners = LoadFromPath(dll); }
            catch (LiveBrokerPluginException ex) { failure ??= ex; continue; }
            catch (BadImageFormatException) { continue; }   // a native or non-.NET binary
            catch (FileLoadException) { continue; }         // an older managed runtime
            // Broker keys match ignoring case, and the first matching runner in file enumeration
            // order wins.
            var match = runners.FirstOrDefault(r =>
                string.Equals(r.BrokerType, brokerType, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        // A broken plugin surfaces only if no other assembly in this directory supplied the
        // broker.
        if (failure is not null) throw failure;
        return null;
    }

    internal static IReadOnlyList<ILiveBrokerRunner> LoadFromPath(string assemblyPath)
    {
        // One context per assembly, so each plugin resolves its dependencies beside itself; the
        // context is not collectible, so it is never unloaded.
        var context = new PluginLoadContext(assemblyPath);
        Type[] types;
        try
        {
            types = context.LoadFromAssemblyPath(assemblyPath).GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            throw new LiveBrokerPluginException(
                assemblyPath,
                $"it was built against a different version of the trading engine ({FirstLoaderReason(ex)})",
                ex);
        }

        var runners = new List<ILiveBrokerRunner>();
        foreach (var type in types)
        {
            // Only concrete runners with a public parameterless constructor can be created here.
            if (!typeof(ILiveBrokerRunner).IsAssignableFrom(type) || type.IsAbstract
                || type.GetConstructor(Type.EmptyTypes) is null) continue;
            try
            {
                if (Activator.CreateInstance(type) is ILiveBrokerRunner runner)
                    runners.Add(runner);
            }
            catch (TargetInvocationException)
            {
                // A runner whose construction fails carries nothing this host can use;
                // the directory's other runners are unaffected.
            }
        }
        return runners;
    }

    /// <summary>
    /// LoaderExceptions can hold null entries. The trailing period is trimmed because the reason is
    /// wrapped in parentheses.
    /// </summary>
    private static string FirstLoaderReason(ReflectionTypeLoadException ex) =>
        Array.Find(ex.LoaderExceptions, e => e is not null)?.Message.TrimEnd('.') ?? ex.Message.TrimEnd('.');
}

/// <summary>
/// A plugin could not be loaded or did not present the contract this host understands —
/// in practice it was built against a different version of the trading engine.
/// </summary>
public sealed class LiveBrokerPluginException(string assemblyPath, string reason, Exception inner)
    : Exception($"Broker plugin '{Path.GetFileName(assemblyPath)}' cannot be loaded: {reason}", inner)
{
    /// <summary>The plugin assembly that failed to load.</summary>
    public string AssemblyPath { get; } = assemblyPath;
}

/// <summary>
/// An isolated load context for one plugin: its own third-party dependencies load from
/// the plugin directory, while the engine contract is shared with the host so the
/// runner handed out for construction is the same type the host compiled against.
/// </summary>
internal sealed class PluginLoadContext(string pluginPath) : AssemblyLoadContext(isCollectible: false)
{
    private static readonly HashSet<string> Shared = new(StringComparer.Ordinal)
    {
        "ElsaLor.Live", "ElsaLor.Core", "ElsaLor.Options",
        "ElsaLor.Contracts", "ElsaLor.Backtesting",
    };

    internal static bool IsShared(string simpleAssemblyName) => Shared.Contains(simpleAssemblyName);

    private readonly AssemblyDependencyResolver _resolver = new(pluginPath);

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Returning null defers shared assemblies to the default context, so plugin and host see
        // one ILiveBrokerRunner type; a plugin-local copy would make the runner cast fail.
        if (assemblyName.Name is not null && IsShared(assemblyName.Name))
            return null;
        // Anything the plugin's own resolver cannot place falls back to the default context.
        return _resolver.ResolveAssemblyToPath(assemblyName) is { } path
            ? LoadFromAssemblyPath(path) : null;
    }
}
