/*
 * Declares a contract for checking source text and for turning it into an option strategy.
 */
using ElsaLor.Contracts;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Compilation;

public interface ISourceCompiler
{
    CompileResult Check(string source);

    /// <summary>
    /// Returns an OptionStrategyBase built from the given source text.
    /// </summary>
    OptionStrategyBase CompileAndLoad(string source);
}
