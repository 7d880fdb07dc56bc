using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// Turns a C# compiler error on an SDK symbol into the tail of that error's message: names the type the name was
/// reached through and what it actually has, or the sibling namespaces on a failed dotted path, so a guessed symbol is corrected
/// instead of guessed again.
/// Null for every error it cannot say something true about.
/// </summary>
internal static class SdkCompileHints
{
    private const string SdkRoot = "ElsaLor";
    private const int MaxNames = 40;

    /// <summary>The hint for a compile diagnostic, for attaching to its rendered message; null when there is none to give.</summary>
    internal static string? For(Diagnostic diagnostic, CSharpCompilation compilation)
    {
        // Roslyn may throw on incomplete source; any failure yields no hint instead of breaking
        // compilation.
        try
        {
            if (diagnostic.Location.SourceTree is not { } tree) { return null; }

            // getInnermostNodeForTie picks the name token itself when a wider node shares the same
            // span, which the parent checks below rely on.
            var node = tree.GetRoot().FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true);
            var model = compilation.GetSemanticModel(tree);
            return diagnostic.Id switch
            {
                "CS1061" => MissingMember(node, model),
                "CS0234" => MissingNamespaceMember(node, model),
                "CS0246" => MissingType(node, compilation),
                _ => null,
            };
        }
        catch (Exception)
        {
            // The hint cannot fail the compile it is annotating, whatever the model throws about a half-typed file.
            return null;
        }
    }

    /// <summary>CS1061: the expression the member was read from, named, with the members that type actually has.</summary>
    private static string? MissingMember(SyntaxNode node, SemanticModel model)
    {
        // Only the member name on the right of a dot or ?. has a receiver to describe; any other
        // error position yields no hint.
        var receiver = node.Parent switch
        {
            MemberAccessExpressionSyntax { Name: var name } access when name == node => access.Expression,
            MemberBindingExpressionSyntax { Name: var name } binding when name == node => node.FirstAncestorOrSelf<ConditionalAccessExpressionSyntax>()?.Expression,
            _ => null,
        };
        if (receiver is null) { return null; }

        var type = model.GetTypeInfo(receiver).Type;
        // Types outside the SDK are left to the compiler's own message.
        if (type is null || !InSdk(type)) { return null; }

        // Capped at MaxNames so a large type cannot flood the error text.
        var members = MemberNames(type).Take(MaxNames).ToList();
        return members.Count == 0 ? null : $"{type.Name} has: {string.Join(", ", members)}.";
    }

    /// <summary>CS0234: the dotted path, named, with the namespaces the qualifying namespace actually has below it.</summary>
    private static string? MissingNamespaceMember(SyntaxNode node, SemanticModel model)
    {
        // Only the right-hand part of a dotted name is handled; the left must resolve to an SDK
        // namespace to list its children.
        if (node.Parent is not QualifiedNameSyntax { Right: var name } qualified || name != node) { return null; }

        if (model.GetSymbolInfo(qualified.Left).Symbol is not INamespaceSymbol resolved || !InSdk(resolved)) { return null; }

        var namespaces = resolved.GetNamespaceMembers()
            .Where(HoldsPublicTypes)
            .Where(n => ForbiddenApiChecks.IsOrHoldsSdkNamespace(n.ToDisplayString()))
            .Select(n => n.Name)
            .Order()
            .ToList();
        var qualifier = resolved.ToDisplayString();
        var members = namespaces.Count == 0 ? $"{qualifier} has no namespaces under it." : $"{qualifier} has: {string.Join(", ", namespaces)}.";

        // The option types' home namespace is always appended, since a failed dotted path is often
        // a guess at where they live.
        return $"{members} {nameof(OptionContract)} is in {typeof(OptionContract).Namespace}, with {nameof(OptionQuote)}, {nameof(OptionChain)}, {nameof(OptionSelector)} and {nameof(SpreadBuilder)}.";
    }

    /// <summary>CS0246: the name, and the SDK namespace each SDK type of that name lives in.</summary>
    private static string? MissingType(SyntaxNode node, CSharpCompilation compilation)
    {
        if (node is not SimpleNameSyntax name) { return null; }

        // Every SDK namespace holding a public type of that name, filtered to those
        // ForbiddenApiChecks treats as SDK namespaces.
        var containing = SdkNamespaces(compilation.GlobalNamespace)
            .Where(ns => ns.GetTypeMembers(name.Identifier.ValueText).Any(t => t.DeclaredAccessibility == Accessibility.Public))
            .Select(ns => ns.ToDisplayString())
            .Where(ForbiddenApiChecks.IsSdkNamespace)
            .Distinct()
            .Order()
            .ToList();

        return containing.Count switch
        {
            0 => null,
            1 => $"{name.Identifier.ValueText} is in {containing[0]}: add `using {containing[0]};`.",
            _ => $"{name.Identifier.ValueText} is in each of {string.Join(", ", containing)}: import the one you mean.",
        };
    }

    /// <summary>Public instance members of a type and everything it inherits, deduplicated by name.</summary>
    private static IEnumerable<string> MemberNames(ITypeSymbol type)
    {
        IEnumerable<ITypeSymbol> ancestry = [type];
        // Object is excluded so its members never appear; interfaces are added separately below.
        for (var b = type.BaseType; b is not null && b.SpecialType != SpecialType.System_Object; b = b.BaseType)
        {
            ancestry = ancestry.Append(b);
        }

        return ancestry.Concat(type.AllInterfaces)
            .SelectMany(owner => owner.GetMembers())
            .Where(IsListable)
            .Select(member => member.Name)
            .Distinct();
    }

    /// <summary>A member a caller could have meant: public, instance, source-declared, and not the boilerplate every type has.</summary>
    private static bool IsListable(ISymbol member)
        => member.DeclaredAccessibility == Accessibility.Public
            && !member.IsStatic
            && !member.IsImplicitlyDeclared
            && !member.Name.Contains('<')
            && !Boilerplate.Contains(member.Name)
            && (member is IPropertySymbol or IFieldSymbol or IEventSymbol
                || member is IMethodSymbol { MethodKind: MethodKind.Ordinary });

    /// <summary>Whether a namespace or a type is declared in the SDK or one of its namespaces.</summary>
    private static bool InSdk(ISymbol symbol) => (symbol as INamespaceSymbol ?? symbol.ContainingNamespace)?.ToDisplayString() is { } fullName && (fullName == SdkRoot || fullName.StartsWith("ElsaLor.", StringComparison.Ordinal));

    /// <summary>Every namespace in a tree, the root included, from the namespaces it declares one level down.</summary>
    private static IEnumerable<INamespaceSymbol> SdkNamespaces(INamespaceSymbol global)
    {
        // With no ElsaLor namespace referenced, nothing is yielded.
        if (global.GetNamespaceMembers().FirstOrDefault(n => n.Name == SdkRoot) is not { } root) { yield break; }

        // Depth-first walk that yields each namespace before its children; order is not relied on,
        // as callers sort.
        var stack = new Stack<INamespaceSymbol>([root]);
        while (stack.Count > 0)
        {
            var ns = stack.Pop();
            yield return ns;
            foreach (var child in ns.GetNamespaceMembers()) { stack.Push(child); }
        }
    }

    /// <summary>Whether a namespace declares a public type, itself or anywhere below.</summary>
    private static bool HoldsPublicTypes(INamespaceSymbol ns)
        => ns.GetTypeMembers().Any(t => t.DeclaredAccessibility == Accessibility.Public) || ns.GetNamespaceMembers().Any(HoldsPublicTypes);

    /// <summary>The member names the read-error hint drops: they come with every class or record and tell the caller nothing.</summary>
    private static readonly HashSet<string> Boilerplate = ["Equals", "GetHashCode", "ToString", "GetType", "Deconstruct"];
}
