/*
 * Compiles strategy source with Roslyn against one shared reference set, turns compile errors and
 * forbidden-API hits into diagnostics, and loads the emitted bytes into an AssemblyLoadContext.
 * Check loads into a collectible context, requires one entry type, runs the declaration checks,
 * gathers disclosures and advisories, and unloads before returning. CompileAndLoad loads into a
 * non-collectible context and returns a new instance of the single entry type. Both go through
 * Emit and FindEntryTypes, and every compilation reuses the reference list, which is built once on
 * first use. DeclarationCheckResult carries what the declaration checks derive from the loaded
 * type.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Compilation;

/// <summary>Compiles strategy source in-process and returns one instance of the strategy it declares. The source is untrusted: a build that reaches a forbidden API is refused before its assembly loads.</summary>
public sealed class StrategyCompiler : ISourceCompiler
{
    /// <summary>The diagnostic for source that does not declare exactly one strategy to run.</summary>
    private const string NoEntryId = "TL0002";

    // Everything a strategy is compiled against: the references the Basic package ships for the BCL plus the SDK's own assemblies.
    private static readonly Lazy<IReadOnlyList<MetadataReference>> RefsLazy = new(BuildReferences);

    /// <summary>The reference set strategy source is compiled against.</summary>
    internal static IReadOnlyList<MetadataReference> References => RefsLazy.Value;

    /// <summary>The assemblies a strategy is compiled against on top of the BCL — the platform's own contracts plus the time-series library.</summary>
    internal static readonly Assembly[] SdkAssemblies =
    [
        typeof(OptionStrategyBase).Assembly,
        typeof(IStrategy).Assembly,
        typeof(CompileResult).Assembly,
        typeof(QuanTAlib.AbstractBase).Assembly,
    ];

    /// <summary>
    /// Runs once, through RefsLazy. Because the Lazy defers this call, SdkAssemblies is already
    /// initialised when it runs, even though that field is declared after RefsLazy.
    /// </summary>
    private static IReadOnlyList<MetadataReference> BuildReferences()
    {
        var refs = new List<MetadataReference>();
        foreach (var bcl in Basic.Reference.Assemblies.Net100.References.All)
        {
            refs.Add(bcl);
        }
        // The SDK assemblies are referenced by their on-disk Location, after every BCL reference.
        refs.AddRange(SdkAssemblies.Select(a => MetadataReference.CreateFromFile(a.Location)));
        return refs;
    }

    /// <summary>
    /// Fails with compile, entry-rule or declaration diagnostics; otherwise succeeds. Disclosures
    /// and advisories are gathered on a best-effort basis, so a failure there never fails the
    /// check.
    /// </summary>
    public CompileResult Check(string source)
    {
        var (bytes, diagnostics, compilation, tree) = Emit(source);
        if (bytes is null)
        {
            return new CompileResult(false, null, diagnostics);
        }

        // Each call gets its own collectible context, so the checked assembly can be unloaded in
        // the finally block and nothing from it stays loaded.
        var ctx = new AssemblyLoadContext("strategy-check", isCollectible: true);
        try
        {
            var entries = FindEntryTypes(ctx.LoadFromStream(new MemoryStream(bytes)));
            // Zero entry types or two or more both yield the single TL0002 diagnostic.
            if (entries.Count != 1)
            {
                return new CompileResult(false, null, [EntryRuleDiagnostic(entries.Count)]);
            }

            // Any declaration diagnostic fails the check before disclosures or advisories are
            // computed.
            var declaration = StrategyDeclarationChecks.Run(entries[0]);
            if (declaration.Diagnostics.Count > 0)
            {
                return new CompileResult(false, null, declaration.Diagnostics);
            }
            // Data-limit advisories: how an operator learns the host will refuse a run before starting it.
            var warnings = LiveSupport.Refusals(declaration.History, declaration.OptionData)
                .Select(r => r.Cause).ToList();

            // If any part throws, disclosures stays null and the result still reports success;
            // proven disclosures come before detected ones.
            StrategyDisclosures? disclosures;
            try
            {
                var (detected, detectedDays, detectedFlag) = DetectedDisclosures.For(compilation, tree);
                var proven = ProvenDisclosures.For(declaration.Envelope, declaration.Band, declaration.Cadence);
                disclosures = new StrategyDisclosures([.. proven, .. detected], detectedDays, warnings, detectedFlag);
            }
            catch
            {
                disclosures = null;
            }

            // Each advisory source is guarded on its own. If the first throws, the list starts
            // empty; if a later one throws, what was already gathered is kept, so an exception in
            // VixGates still leaves the Run advisories.
            IReadOnlyList<CompileDiagnostic> advisories;
            try
            {
                // When both are present, Band is passed in preference to Envelope.
                advisories = StrategyPatternChecks.Run(compilation, tree, declaration.History, declaration.Band ?? declaration.Envelope);
            }
            catch
            {
                advisories = [];
            }
            try
            {
                advisories = [.. advisories, .. StrategyPatternChecks.VixGates(compilation, tree)];
            }
            catch
            {
            }
            try
            {
                advisories = [.. advisories, .. OptionDataChecks.Run(compilation, tree, declaration.OptionData)];
            }
            catch
            {
            }
            // The underlying symbol and the maximum days to expiry are null when the declaration
            // has no underlying or no envelope.
            return new CompileResult(true, entries[0].FullName, advisories, disclosures, declaration.Underlying?.Symbol, declaration.Envelope?.MaxDaysToExpiry);
        }
        finally
        {
            // Runs on every return path, including the early failure returns above.
            ctx.Unload();
        }
    }

    /// <summary>
    /// Unlike Check, this skips the declaration checks and the advisories; it only compiles,
    /// applies the entry rule and instantiates.
    /// </summary>
    public OptionStrategyBase CompileAndLoad(string source)
    {
        var (bytes, diagnostics, _, _) = Emit(source);
        if (bytes is null)
        {
            // One TL0009 diagnostic is enough to make the whole failure a refusal rather than an
            // ArgumentException, even if ordinary compile errors are mixed in.
            if (diagnostics.Any(d => d.Id == "TL0009"))
            {
                throw new Contracts.RunRefusedException(
                    "StrategyUsesForbiddenApi",
                    "This strategy uses APIs a strategy may not reach, so it was not loaded:\n" + Format(diagnostics));
            }
            throw new ArgumentException("Strategy source did not compile:\n" + Format(diagnostics));
        }

        // Not collectible: the returned instance keeps its assembly alive, and each call creates a
        // further context that is never unloaded.
        var loadContext = new AssemblyLoadContext("strategy", isCollectible: false);
        var assembly = loadContext.LoadFromStream(new MemoryStream(bytes));
        var entries = FindEntryTypes(assembly);
        if (entries.Count != 1)
        {
            throw new ArgumentException(EntryRuleDiagnostic(entries.Count).Message);
        }
        // FindEntryTypes guarantees a public parameterless constructor and an OptionStrategyBase
        // subtype, so the cast holds. An exception in the constructor surfaces wrapped in a
        // TargetInvocationException.
        return (OptionStrategyBase)Activator.CreateInstance(entries[0])!;
    }

    /// <summary>Compile; emit on success. Returns null bytes plus diagnostics on failure.</summary>
    private static (byte[]? Bytes, IReadOnlyList<CompileDiagnostic> Diagnostics, CSharpCompilation Compilation, SyntaxTree Tree) Emit(string source)
    {
        // Parsed at the Preview language version, so strategy source may use preview syntax.
        var tree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Preview));
        // A fresh GUID suffix gives each compilation a distinct assembly name, so repeated
        // compiles in one process never share a name.
        var compilation = CSharpCompilation.Create(
            "CustomStrategy_" + Guid.NewGuid().ToString("N"),
            [tree],
            RefsLazy.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable,
                optimizationLevel: OptimizationLevel.Release));

        using var stream = new MemoryStream();
        // Only error-severity diagnostics are kept below; warnings from a failed emit are dropped.
        var result = compilation.Emit(stream);
        if (!result.Success)
        {
            var diagnostics = new List<CompileDiagnostic>();
            // A platform refusal is stated once, however many sites reach the same boundary.
            var seenRefusals = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
            {
                // Refusals are deduplicated by message, so three call sites reaching the same
                // boundary produce one diagnostic. Every other error keeps its own entry, with its
                // SDK hint appended when there is one.
                var platform = ForbiddenApiChecks.AsPlatformRefusal(d);
                if (platform is not null)
                {
                    if (seenRefusals.Add(platform.Message))
                    {
                        diagnostics.Add(platform);
                    }
                    continue;
                }
                diagnostics.Add(WithHint(ToDiagnostic(d), SdkCompileHints.For(d, compilation)));
            }
            return (null, diagnostics, compilation, tree);
        }

        // A build that emits can still reach a forbidden API; it is refused with the same kind of diagnostics.
        var forbidden = ForbiddenApiChecks.Run(compilation, tree);
        // The forbidden-API scan runs only after a successful emit, and bytes are returned only
        // when it finds nothing.
        return forbidden.Count > 0 ? (null, forbidden, compilation, tree) : (stream.ToArray(), [], compilation, tree);
    }

    /// <summary>Exactly one strategy class per source. Zero is not a valid strategy; two is a host that cannot know which one runs.</summary>
    private static List<Type> FindEntryTypes(Assembly asm) => asm.GetTypes()
        .Where(t => t.IsPublic && !t.IsAbstract && typeof(OptionStrategyBase).IsAssignableFrom(t)
                    && t.GetConstructor(Type.EmptyTypes) is not null)
        .ToList();

    /// <summary>
    /// A count of 0 reports "found none"; a count of 3 reports "found 3".
    /// </summary>
    private static CompileDiagnostic EntryRuleDiagnostic(int count) => new(
        "error",
        NoEntryId,
        count == 0
            ? "Source must declare exactly one public, non-abstract OptionStrategyBase subclass with a public parameterless constructor; found none."
            : $"Source must declare exactly one such strategy class; found {count}.");

    /// <summary>
    /// Roslyn positions are zero-based and are converted to one-based, so an error at the very
    /// start of the source reads (1,1). Diagnostics with no location get (0,0).
    /// </summary>
    private static CompileDiagnostic ToDiagnostic(Diagnostic d)
    {
        var start = d.Location.GetLineSpan().StartLinePosition;
        return new CompileDiagnostic(
            d.Severity.ToString().ToLowerInvariant(),
            d.Id,
            d.GetMessage(),
            d.Location == Location.None ? 0 : start.Line + 1,
            d.Location == Location.None ? 0 : start.Character + 1);
    }

    /// <summary>Attach the short fix hint to a diagnostic that has one — the text is the contract; the hint is an aid beside it.</summary>
    private static CompileDiagnostic WithHint(CompileDiagnostic d, string? hint) =>
        hint is null ? d : d with { Message = d.Message + " " + hint };

    /// <summary>One place the diagnostics become text for a refusal or compile error.</summary>
    private static string Format(IReadOnlyList<CompileDiagnostic> ds) =>
        string.Join("\n", ds.Select(d => $"({d.Line},{d.Column}) {d.Id}: {d.Message}"));
}

/// <summary>What the declaration checks derive from a strategy type that loaded.</summary>
internal sealed record DeclarationCheckResult(
    IReadOnlyList<CompileDiagnostic> Diagnostics,
    OptionSelector? Envelope,
    OptionSelector? Band,
    Cadence Cadence,
    OptionUnderlying Underlying = default!,
    HistorySpec History = default!,
    OptionDataSpec OptionData = default!);
