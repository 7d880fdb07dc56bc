using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ElsaLor.Contracts;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// The forbidden-API pass: one syntax walk over a strategy's own tree, reporting
/// <b>TL0009</b> for every name it reaches outside what a strategy may use.
/// </summary>
internal static class ForbiddenApiChecks
{
    public const string ForbiddenId = "TL0009";
    private const string Error = "error";
    private const string PlatformRoot = "ElsaLor";
    private const string DynamicName = "dynamic";

    /// <summary>
    /// Whether a strategy may name a namespace: one listed exactly, or one inside a
    /// permitted namespace tree.
    /// </summary>
    ///
    /// <param name="ns">A dotted namespace name.</param>
    ///
    /// <returns>True when a strategy may name it.</returns>
    internal static bool IsSdkNamespace(string ns)
    {
        // Exact entries match only themselves, while tree entries also admit descendants, so
        // System.Collections.Generic passes but System.Text.Json does not.
        return SdkNamespaces.Contains(ns, System.StringComparer.Ordinal)
            || SdkNamespaceTrees.Any(tree => Matches(ns, tree));
    }

    /// <summary>
    /// Whether a using of <paramref name="ns"/> is unremarkable - true also when a namespace the
    /// strategy may name lies <i>inside</i> <paramref name="ns"/>.
    /// </summary>
    ///
    /// <param name="ns">Any namespace a using names.</param>
    ///
    /// <returns>True when the namespace is permitted or holds a permitted one.</returns>
    internal static bool IsOrHoldsSdkNamespace(string ns)
    {
        // A using of System.Diagnostics is allowed here because System.Diagnostics.CodeAnalysis is
        // permitted beneath it; the trailing dot keeps System.Diag from matching.
        return IsSdkNamespace(ns) || SdkNamespaces
            .Concat(SdkNamespaceTrees)
            .Any(allowed => allowed.StartsWith(ns + ".", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Every <b>TL0009</b> the tree draws, one per distinct name: whatever the tree reaches
    /// outside what a strategy may touch.
    /// </summary>
    ///
    /// <param name="compilation">Resolves the names the tree uses.</param>
    /// <param name="tree">The code one strategy's own author wrote.</param>
    ///
    /// <returns>One diagnostic per distinct name, in source order.</returns>
    public static IReadOnlyList<CompileDiagnostic> Run(
        CSharpCompilation compilation, SyntaxTree tree)
    {
        // An overload set reported once per overload found would be one offense shown
        // several times, so a name is reported once, at the earliest place it is reached.
        var reported = new Dictionary<string, Location>(System.StringComparer.Ordinal);

        foreach (var reach in Scan(compilation, tree))
        {
            var rule = Rule(reach);

            // The first reach of a name wins; Scan yields in document order, so the kept location
            // is the earliest one.
            if (rule is not null && !reported.ContainsKey(rule))
            {
                reported[rule] = reach.Location;
            }
        }

        // Sorting by line, then column, then name keeps the output stable when two names share a
        // location, such as a type and its namespace reached from one identifier.
        return reported
            .OrderBy(found => Line(found.Value))
            .ThenBy(found => Column(found.Value))
            .ThenBy(found => found.Key, System.StringComparer.Ordinal)
            .Select(found => new CompileDiagnostic(
                Error, ForbiddenId, Reason(found.Key), Line(found.Value), Column(found.Value)))
            .ToList();
    }

    /// <summary>
    /// Turns a CS0234 on a name directly inside <c>ElsaLor</c> (or
    /// <c>global::ElsaLor</c>) into a <b>TL0009</b>, so a strategy naming a platform
    /// namespace it is not given reads as a refusal rather than as a missing name.
    /// </summary>
    ///
    /// <param name="diagnostic">An error the preparation compilation reported.</param>
    ///
    /// <returns>
    /// The refusal at the diagnostic's location, or <c>null</c> when the diagnostic is not one.
    /// </returns>
    internal static CompileDiagnostic? AsPlatformRefusal(Diagnostic diagnostic)
    {
        if (diagnostic.Id != "CS0234" || diagnostic.Location.SourceTree is not { } tree)
        {
            return null;
        }

        // FindNode may land on the whole qualified or member-access node rather than the missing
        // name itself, so each shape is narrowed to its rightmost simple name.
        var name = tree.GetRoot().FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true) switch
        {
            SimpleNameSyntax simple => simple,
            MemberAccessExpressionSyntax access => access.Name,
            QualifiedNameSyntax qualified => qualified.Right,
            _ => null,
        };

        if (name is null)
        {
            return null;
        }

        // Only the segment directly after the root qualifies: for ElsaLor.Secret the qualifier is
        // the identifier ElsaLor, while ElsaLor.Core.Secret has a dotted qualifier and falls to
        // null.
        var qualifier = name.Parent switch
        {
            QualifiedNameSyntax qualified when qualified.Right == name => qualified.Left,
            MemberAccessExpressionSyntax access when access.Name == name => access.Expression,
            _ => null,
        };

        string? top = qualifier switch
        {
            IdentifierNameSyntax identifier => identifier.Identifier.ValueText,
            AliasQualifiedNameSyntax alias when alias.Alias?.Identifier.ValueText == "global" =>
                alias.Name.Identifier.ValueText,
            _ => null,
        };

        // Any other CS0234 stays an ordinary compiler error and is left to the caller.
        if (top != PlatformRoot)
        {
            return null;
        }

        var location = diagnostic.Location;

        return new CompileDiagnostic(
            Error, ForbiddenId, Reason(PlatformRoot + "." + name.Identifier.ValueText),
            Line(location), Column(location));
    }

    /// <summary>
    /// The rule a reach breaks: a referenced namespace a strategy may not name, any use of
    /// <c>dynamic</c>, or a type or member on the denied list.
    /// </summary>
    ///
    /// <param name="reach">What was reached.</param>
    ///
    /// <returns>The name to report; otherwise <c>null</c>.</returns>
    private static string? Rule(Reach reach) => reach.Kind switch
    {
        Kind.Namespace => reach.FromReference && !IsSdkNamespace(reach.Name) ? reach.Name : null,
        Kind.Dynamic => DynamicName,
        _ => DeniedTypesAndMembers.Contains(reach.Name, System.StringComparer.Ordinal)
            ? reach.Name
            : null,
    };

    private static string Reason(string rule)
    {
        if (rule == DynamicName)
        {
            return "`dynamic` is not available to a strategy. Every call made through it is " +
                "invisible to the pass that derives the approval screen's disclosures, so a " +
                "market order, a missing stop or an unbalanced sale written this way would not " +
                "be reported to the person approving it. Use a static type.";
        }

        return $"`{rule}` is not available to a strategy. A strategy may use " +
            "the strategy SDK, QuanTAlib and the parts of the base library the SDK reference " +
            "lists, and nothing else: it runs beside an authenticated broker session on the " +
            "user's own machine, so its reach stops at the trading surface. Remove the " +
            "reference. Everything a strategy legitimately needs is on `IOptionContext`.";
    }

    /// <summary>
    /// Whether a dotted name descends through a prefix on a whole namespace boundary:
    /// <c>System.IO</c> does, <c>System.IOx</c> does not.
    /// </summary>
    ///
    /// <param name="name">The spelling being asked about.</param>
    /// <param name="prefix">A namespace the name may lie in.</param>
    ///
    /// <returns>True when <c>name</c> is <c>prefix</c> or sits inside it.</returns>
    private static bool Matches(string name, string prefix)
    {
        return name.Equals(prefix, System.StringComparison.Ordinal)
            || name.StartsWith(prefix + ".", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Walks the <paramref name="tree"/> and yields every name its own code reaches.
    /// </summary>
    ///
    /// <param name="compilation">Resolves names.</param>
    /// <param name="tree">The code one strategy's own author wrote.</param>
    ///
    /// <remarks>
    /// A qualifier that binds to a namespace is skipped, as is the name of a namespace
    /// declaration. <b>dynamic</b> is recognised by its spelling together with
    /// its binding.
    /// </remarks>
    ///
    /// <returns>Each name reached, with where it was reached.</returns>
    private static IEnumerable<Reach> Scan(CSharpCompilation compilation, SyntaxTree tree)
    {
        var model = compilation.GetSemanticModel(tree);

        foreach (var node in tree.GetRoot().DescendantNodes())
        {
            // Only simple names and attributes are inspected; every symbol reference passes
            // through one of them, so other node kinds would only duplicate reports.
            if (node is not (SimpleNameSyntax or AttributeSyntax)
                || IsNamespaceDeclarationName(node))
            {
                continue;
            }

            // The spelling alone is not enough, since a type or variable may be called dynamic;
            // the binding must also say Dynamic before it counts.
            if (node is IdentifierNameSyntax { Identifier.ValueText: DynamicName } identifier
                && model.GetTypeInfo(node).Type is { TypeKind: TypeKind.Dynamic })
            {
                // The continue skips symbol lookup, which for dynamic would otherwise add nothing
                // to report.
                yield return new Reach(DynamicName, Kind.Dynamic, FromReference: true, node.GetLocation());

                continue;
            }

            var info = model.GetSymbolInfo(node);
            // When overload resolution fails, the first candidate stands in, so a call with wrong
            // arguments to a denied member is still reported instead of slipping through unbound.
            var symbol = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();

            // A namespace qualifier is left to the rightmost segment; a type, property or field
            // read on the way to a further member is checked in its own right.
            if (symbol is null || (symbol is INamespaceSymbol && IsInnerSegment(node)))
            {
                continue;
            }

            foreach (var (name, kind, fromReference) in NamesOf(compilation, symbol))
            {
                yield return new Reach(name, kind, fromReference, node.GetLocation());
            }
        }
    }

    /// <summary>
    /// Whether a name is a qualifier of a longer dotted name: the <c>ElsaLor</c> and
    /// <c>Core</c> of <c>ElsaLor.Core.OHLC</c>. A namespace qualifier is not walked, as the
    /// rightmost segment resolves to the most specific symbol.
    /// </summary>
    ///
    /// <remarks>
    /// A member access, an alias-qualified name and a qualified cref qualify the same way.
    /// </remarks>
    private static bool IsInnerSegment(SyntaxNode node)
    {
        SyntaxNode toplevel = node;

        // The climb continues while this node is the rightmost part of each enclosing qualifier;
        // as soon as it sits on the left of one, it is an inner segment.
        while (toplevel.Parent is QualifiedNameSyntax or AliasQualifiedNameSyntax or
            MemberAccessExpressionSyntax or QualifiedCrefSyntax)
        {
            var parent = toplevel.Parent;

            var isRightmost = parent switch
            {
                QualifiedNameSyntax { Right: var right } => right == toplevel,
                AliasQualifiedNameSyntax { Name: var aliasName } => aliasName == toplevel,
                MemberAccessExpressionSyntax { Name: var memberName } => memberName == toplevel,
                QualifiedCrefSyntax { Member: var member } => member == toplevel,
                _ => false,
            };

            if (!isRightmost)
            {
                return true;
            }

            toplevel = parent;
        }

        return false;
    }

    /// <summary>
    /// Whether a name sits inside the name of the namespace declaration around it, the
    /// <c>Options.Volatility</c> of <c>namespace ElsaLor.Options.Volatility {}</c>: the
    /// declaration names the namespace, it does not reach it.
    /// </summary>
    private static bool IsNamespaceDeclarationName(SyntaxNode node)
    {
        BaseNamespaceDeclarationSyntax? scope = node.FirstAncestorOrSelf<BaseNamespaceDeclarationSyntax>();

        // Span containment covers every segment of a dotted declaration name, including ones
        // nested in qualified names.
        return scope is not null && scope.Name.Span.Contains(node.Span);
    }

    /// <summary>
    /// Whether a symbol's containing assembly is the compilation's own, never a reference.
    /// </summary>
    private static bool IsDeclaredInSource(CSharpCompilation compilation, ISymbol symbol)
    {
        return symbol.ContainingAssembly is { } assembly
            && SymbolEqualityComparer.Default.Equals(assembly, compilation.Assembly);
    }

    /// <summary>
    /// Whether a namespace holds a type declared in a referenced assembly rather than in the
    /// compilation's own source.
    /// </summary>
    private static bool DeclaresReferencedTypes(CSharpCompilation compilation, INamespaceSymbol ns)
    {
        // A namespace merged across assemblies is split into its constituents so each contributing
        // assembly can be checked; an empty constituent contributes nothing.
        return ns.ConstituentNamespaces.Any(constituent =>
                constituent.ContainingAssembly is { } containing
                && !SymbolEqualityComparer.Default.Equals(
                    containing, compilation.Assembly)
                && !constituent.GetTypeMembers().IsEmpty);
    }

    private static IEnumerable<(string Name, Kind Kind, bool FromReference)> NamesOf(
        CSharpCompilation compilation, ISymbol symbol)
    {
        if (symbol is INamespaceSymbol ns && !ns.IsGlobalNamespace)
        {
            // A namespace counts as referenced only when some referenced assembly puts a type in
            // it, so a namespace the strategy declares itself, or one that merely shares a prefix
            // with a referenced one, is never reported for its name alone.
            return [(ns.ToDisplayString(FullName), Kind.Namespace, DeclaresReferencedTypes(compilation, ns))];
        }

        return symbol switch
        {
            ITypeSymbol type => TypeNames(compilation, type),
            IMethodSymbol method => MethodNames(compilation, method),
            IPropertySymbol property => MemberNames(compilation, property, property.Type),
            IFieldSymbol field => MemberNames(compilation, field, field.Type),
            IEventSymbol evt => MemberNames(compilation, evt, evt.Type),
            _ => [],
        };
    }

    /// <summary>
    /// Names a method's reach through its containing type, its return type and the types
    /// of its parameters.
    /// </summary>
    private static IEnumerable<(string Name, Kind Kind, bool FromReference)> MethodNames(
        CSharpCompilation compilation, IMethodSymbol method)
    {
        // MemberNames adds the containing type and return type; parameters are walked after, so a
        // denied type taken only as an argument is still reached.
        foreach (var name in MemberNames(compilation, method, method.ReturnType))
        {
            yield return name;
        }

        foreach (var parameter in method.Parameters)
        {
            foreach (var name in TypeNames(compilation, parameter.Type))
            {
                yield return name;
            }
        }
    }

    /// <summary>
    /// Names a member reach through the member itself, its containing type and its own
    /// declared type.
    /// </summary>
    private static IEnumerable<(string Name, Kind Kind, bool FromReference)> MemberNames(
        CSharpCompilation compilation, ISymbol member, ITypeSymbol? valueType)
    {
        // The member entry uses the original definition of its container, so members of
        // constructed generic types match a denied entry written without type arguments.
        if (member.ContainingType is { } container)
        {
            yield return (
                container.OriginalDefinition.ToDisplayString(FullName) + "." + member.Name,
                Kind.Member,
                !IsDeclaredInSource(compilation, container));

            foreach (var name in TypeNames(compilation, container))
            {
                yield return name;
            }
        }

        foreach (var name in TypeNames(compilation, valueType))
        {
            yield return name;
        }
    }

    /// <summary>
    /// Names a type by its namespace and its full name, then its element, pointed-at and
    /// type-argument types.
    /// </summary>
    private static IEnumerable<(string Name, Kind Kind, bool FromReference)> TypeNames(
        CSharpCompilation compilation, ITypeSymbol? type)
    {
        switch (type)
        {
            // Type parameters and unresolved types name nothing that can be checked, so they
            // contribute no reach.
            case null or ITypeParameterSymbol or IErrorTypeSymbol:
                yield break;
            case IDynamicTypeSymbol:
                // dynamic reached indirectly, as a return, parameter or type-argument type, is
                // reported the same as when written directly.
                yield return (DynamicName, Kind.Dynamic, FromReference: true);

                yield break;
            case IArrayTypeSymbol array:
                foreach (var name in TypeNames(compilation, array.ElementType))
                {
                    yield return name;
                }

                yield break;
            case IPointerTypeSymbol pointer:
                foreach (var name in TypeNames(compilation, pointer.PointedAtType))
                {
                    yield return name;
                }

                yield break;
        }

        // Only the type's own origin is carried; a source type inside a denied-looking namespace
        // stays unreported because Rule checks FromReference for namespaces.
        var fromReference = !IsDeclaredInSource(compilation, type);

        if (type.ContainingNamespace is { IsGlobalNamespace: false } ns)
        {
            yield return (ns.ToDisplayString(FullName), Kind.Namespace, fromReference);
        }

        // OriginalDefinition drops type arguments, so List<int> and List<string> both read as
        // System.Collections.Generic.List and match the same entries; the arguments are walked
        // separately below.
        yield return (type.OriginalDefinition.ToDisplayString(FullName), Kind.Type, fromReference);

        if (type is INamedTypeSymbol { TypeArguments: { Length: > 0 } arguments })
        {
            foreach (var argument in arguments)
            {
                foreach (var name in TypeNames(compilation, argument))
                {
                    yield return name;
                }
            }
        }
    }

    /// <summary>
    /// Location.None has no line span, so it reports 0; real positions are shifted to one-based.
    /// </summary>
    private static int Line(Location location)
        => location == Location.None ? 0 : location.GetLineSpan().StartLinePosition.Line + 1;

    private static int Column(Location location)
        => location == Location.None ? 0 : location.GetLineSpan().StartLinePosition.Character + 1;

    /// <summary>
    /// Namespaces a strategy may name exactly; a namespace below one of them is not included.
    /// </summary>
    private static readonly string[] SdkNamespaces =
    [
        "System",
        "System.Linq",
        "System.Text",
        "System.Globalization",
        "System.Numerics",
        "System.Diagnostics.CodeAnalysis",
        "System.Diagnostics.Contracts",
        "ElsaLor.Core.Calendars",
        "ElsaLor.Core.Indicators",
        "ElsaLor.Core.Instruments",
        "ElsaLor.Core.MarketData",
        "ElsaLor.Core.Orders",
        "ElsaLor.Core.Portfolios",
        "ElsaLor.Core.Strategies",
        "ElsaLor.Options",
        "ElsaLor.Options.Volatility",
    ];

    /// <summary>
    /// Namespaces a strategy may name together with every namespace beneath them.
    /// </summary>
    private static readonly string[] SdkNamespaceTrees =
    [
        "System.Collections",
        "QuanTAlib",
    ];

    /// <summary>Types and members denied by their full name, even inside a permitted namespace.</summary>
    private static readonly string[] DeniedTypesAndMembers =
    [
        "System.Activator",
        "System.AppDomain",
        "System.AppContext",
        "System.Environment",
        "System.Console",
        "System.GC",
        "System.Delegate",
        "System.MulticastDelegate",
        "System.Progress",
        "System.Type.GetType",
        "System.Type.InvokeMember",
        "System.Linq.ParallelEnumerable",
        "System.Linq.ParallelQuery",
        "System.Linq.OrderedParallelQuery",
        "QuanTAlib.CsvFeed",
    ];

    /// <summary>
    /// Spells a symbol with its namespaces and containing types, without <c>global::</c> and
    /// without type parameters.
    /// </summary>
    private static readonly SymbolDisplayFormat FullName = new(
        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces);

    /// <param name="Name">The full name reached.</param>
    /// <param name="Kind">What was reached.</param>
    /// <param name="FromReference">
    /// Whether what was reached comes from a referenced assembly rather than the
    /// compilation's own source.
    /// </param>
    /// <param name="Location">Where the compiler found it.</param>
    private readonly record struct Reach(
        string Name,
        Kind Kind,
        bool FromReference,
        Location Location);

    private enum Kind
    {
        Namespace,
        Type,
        Member,
        Dynamic,
    }
}
