using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ElsaLor.Contracts;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// Flags a strategy that reads <c>OpenInterest</c> or calls <c>GammaExposure</c> while declaring no open interest, which makes
/// <c>GammaExposure.ByStrike</c> throw at run time; the diagnostic carries the <c>DefineOptionData</c> line to add.
/// </summary>
internal static class OptionDataChecks
{
    /// <summary>The diagnostic id for the missing open-interest declaration.</summary>
    internal const string Id = "TL0011";
    private const string Warning = "warning";
    private const string QuoteType = "ElsaLor.Options.OptionQuote";
    private const string GammaExposureType = "ElsaLor.Options.GammaExposure";
    private const string Message =
        "This strategy reads `OpenInterest` or calls `GammaExposure` but does not declare open interest, so every " +
        "`OpenInterest` is null and `GammaExposure.ByStrike` stops the run. Add `public override OptionDataSpec " +
        "DefineOptionData() => OptionDataSpec.Of(OptionData.OpenInterest);` beside `DefineBand`.";

    /// <inheritdoc cref="OptionDataChecks"/>
    public static IReadOnlyList<CompileDiagnostic> Run(CSharpCompilation compilation, SyntaxTree tree, OptionDataSpec? optionData)
    {
        // A declared open-interest field makes the whole check moot, so the tree is not walked; a
        // null spec counts as declaring nothing.
        if (optionData?.Has(OptionData.OpenInterest) == true) { return []; }

        var model = compilation.GetSemanticModel(tree);
        // The walk stops at the first match, so a strategy gets at most one warning however many
        // reads it makes.
        foreach (var node in tree.GetRoot().DescendantNodes())
        {
            if (node is InvocationExpressionSyntax invocation)
            {
                var symbol = model.GetSymbolInfo(invocation).Symbol as IMethodSymbol;
                // OriginalDefinition in Owner folds a generic or constructed member back to its
                // declaring type, so any GammaExposure method counts.
                if (symbol is not null && Owner(symbol) == GammaExposureType) { return [At(invocation)]; }
            }
            else if (node is SimpleNameSyntax name && name.Identifier.ValueText == "OpenInterest")
            {
                // The identifier text is tested first so the semantic model is asked only about
                // names that could match; a same-named member of any other type is ignored.
                var symbol = model.GetSymbolInfo(name).Symbol as IPropertySymbol;
                // A plain assignment to OpenInterest does not need the data, so only reads warn.
                if (symbol is not null && Owner(symbol) == QuoteType && IsRead(name)) { return [At(name)]; }
            }
        }

        return [];
    }

    /// <summary>True when the name is read rather than assigned.</summary>
    private static bool IsRead(SimpleNameSyntax name) => name.Parent is not AssignmentExpressionSyntax assignment || !ReferenceEquals(assignment.Left, name);

    /// <summary>Display name of the type a member belongs to.</summary>
    private static string Owner(ISymbol symbol) => symbol.OriginalDefinition.ContainingType?.ToDisplayString() ?? string.Empty;

    /// <summary>A diagnostic at the node's line and column.</summary>
    private static CompileDiagnostic At(SyntaxNode node)
    {
        var start = node.GetLocation().GetLineSpan().StartLinePosition;
        // Roslyn positions are zero-based; the diagnostic reports one-based line and column, so
        // position (4, 0) becomes line 5, column 1.
        return new CompileDiagnostic(Warning, Id, Message, start.Line + 1, start.Character + 1);
    }
}
