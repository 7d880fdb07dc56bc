/*
 * Validates an option strategy type's declarations in a fixed order: constructor, DefineUniverse,
 * DefineBand, Cadence, DefineHistory, then DefineOptionData. It stops at the first failure and
 * returns a result carrying that one error diagnostic, with every other slot null or default. The
 * universe must be non-null, pass envelope validation, resolve into an underlying, and contain no
 * AM-settled roots. A band, if declared, must fit under the universe. Only a strategy that passes
 * every check, including the final inert check, gets an empty diagnostic list with all
 * declarations filled in.
 */
using System.Reflection;
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// Every rule about an option strategy's declarations that a .cs file cannot break. Each rule is checked
/// against the strategy type alone, by creating an instance and reading each of its declarations.
/// </summary>
internal static class StrategyDeclarationChecks
{
  private const string Error = "error";
  /// <summary>
  /// Used for declarations that were read successfully but break a rule.
  /// </summary>
  private const string InvalidId = "TL0006";
  /// <summary>
  /// Used when reading a declaration throws.
  /// </summary>
  private const string ThrewId = "TL0007";
  private const string InertId = "TL0008";

  public static DeclarationCheckResult Run(Type entryType)
  {
    OptionStrategyBase strategy;

    try
    {
      // Construction needs a parameterless constructor. A failing constructor or a failing cast
      // both land in the catch below.
      strategy = (OptionStrategyBase)Activator.CreateInstance(entryType)!;
    }
    catch (Exception ex)
    {
      return new DeclarationCheckResult([Threw("The constructor", ex)], null, null, default, null, null, null);
    }

    OptionSelector universe;

    try
    {
      universe = strategy.DefineUniverse();
    }
    catch (Exception ex)
    {
      return new DeclarationCheckResult([Threw("DefineUniverse()", ex)], null, null, default, null, null, null);
    }

    if (universe is null)
    {
      return new DeclarationCheckResult(
        [new CompileDiagnostic(Error, InvalidId, "DefineUniverse() returned null. It must return a selector: start from OptionSelector.All and chain .Roots(...) and a DTE bound.")],
        null, null, default, null, null, null);
    }

    // Only ArgumentException is turned into a diagnostic here; any other exception type propagates
    // out of Run.
    try { universe.ValidateAsEnvelope("DefineUniverse"); }
    catch (ArgumentException ex) { return new DeclarationCheckResult([Invalid(ex)], null, null, default, null, null, null); }

    OptionUnderlying envelope;

    try { envelope = OptionUnderlying.ForRoots(universe.RootFilter); }
    catch (ArgumentException ex) { return new DeclarationCheckResult([Invalid(ex)], null, null, default, null, null, null); }

    // The check runs against the declared root filter. The suggestion below instead lists the
    // resolved envelope's roots that lack the AM-settled flag.
    var amSettledRoots = universe.RootFilter.Where(r => r.DeclaresAmSettledSeries).ToArray();
    if (amSettledRoots is { Length: > 0 })
    {
      var offending = string.Join(", ", amSettledRoots.Select(r => r.Symbol));
      var expected = string.Join(", ", envelope.Roots.Where(r => !r.DeclaresAmSettledSeries).Select(r => r.Symbol));

      return new DeclarationCheckResult(
        [new CompileDiagnostic(Error, InvalidId,
          $"Root(s) [{offending}] are AM-settled: they stop trading the day before expiry and settle against the expiry morning's opening SOQ, which no market-data source here carries, so a backtest cannot price their expiry. Declare [{expected}] instead. (Parameter 'DefineUniverse')")],
        null, null, default, null, null, null);
    }

    // CheckBand returns null both when no band is declared and when the band is valid, so only a
    // non-null result stops the run.
    var bandResult = CheckBand(strategy, universe, out var band);

    if (bandResult is not null)
      return bandResult;

    Cadence cadence;

    try
    {
      cadence = strategy.Cadence;
    }
    catch (Exception ex)
    {
      return new DeclarationCheckResult([Threw("The Cadence property", ex)], null, null, default, null, null, null);
    }

    HistorySpec history;

    try
    {
      history = strategy.DefineHistory();
      // Validate shares the try with DefineHistory, so a RunRefusedException from either one
      // becomes TL0006 with its own message. Any other exception becomes TL0007.
      history.Validate();
    }
    catch (RunRefusedException ex)
    {
      return new DeclarationCheckResult(
        [new CompileDiagnostic(Error, InvalidId, ex.Message)],
        null, null, default, null, null, null);
    }
    catch (Exception ex)
    {
      return new DeclarationCheckResult([Threw("DefineHistory()", ex)], null, null, default, null, null, null);
    }

    OptionDataSpec optionDataSpec;

    try
    {
      optionDataSpec = strategy.DefineOptionData();
    }
    catch (Exception ex)
    {
      return new DeclarationCheckResult([Threw("DefineOptionData()", ex)], null, null, default, null, null, null);
    }

    if (optionDataSpec is null)
    {
      return new DeclarationCheckResult(
        [new CompileDiagnostic(Error, InvalidId, "DefineOptionData() returned null. Return OptionDataSpec.None to declare nothing.")],
        null, null, default, null, null, null);
    }

    // Runs last, so an inert strategy is reported only after all its declarations were read
    // without error.
    if (IsInert(entryType, cadence))
      return new DeclarationCheckResult([Inert()], null, null, default, null, null, null);

    return new DeclarationCheckResult([], universe, band, cadence, envelope, history, optionDataSpec);
  }

  private static DeclarationCheckResult? CheckBand(OptionStrategyBase strategy, OptionSelector envelope, out OptionSelector? band)
  {
    try
    {
      // The universe is passed in so the band can be derived from it; ValidateUnder then checks
      // that it stays within that envelope.
      band = strategy.DefineBand(envelope);
    }
    catch (Exception ex)
    {
      band = null;
      return new DeclarationCheckResult([Threw("DefineBand(universe)", ex)], null, null, default, null, null, null);
    }

    // A null band is allowed and means no band was declared. It is passed back through the out
    // parameter unchanged.
    if (band is null)
      return null;

    try { band.ValidateUnder(envelope, "DefineBand"); }
    catch (ArgumentException ex) { return new DeclarationCheckResult([Invalid(ex)], null, null, default, null, null, null); }

    return null;
  }

  private static bool IsInert(Type entryType, Cadence cadence)
    => !cadence.IsEnabled && !Overrides(entryType, nameof(StrategyBase<IOptionContext>.OnStart))
       && !Overrides(entryType, nameof(StrategyBase<IOptionContext>.OnDayStart));

  private static bool Overrides(Type entryType, string hook)
  {
    // Looks up a public method with this name that takes exactly one IOptionContext parameter.
    var method = entryType.GetMethod(hook, [typeof(IOptionContext)]);
    // An override reports the overriding class as DeclaringType. A lookup that finds nothing gives
    // null, which also differs from the base type and so counts as overridden.
    return method?.DeclaringType != typeof(StrategyBase<IOptionContext>);
  }

  private static CompileDiagnostic Inert() => new(
    Error,
    InertId,
    "This strategy can never place an order: Cadence is None, so OnData never fires, and neither OnStart nor OnDayStart is overridden, so no scheduled handler can be registered and no day-start decision can run. Give it a cadence (Cadence.EveryMinute or Cadence.Every(...)), or override OnStart to register a schedule, or override OnDayStart.");

  private static CompileDiagnostic Invalid(ArgumentException ex)
    => new(Error, InvalidId, ex.Message);

  private static CompileDiagnostic Threw(string member, Exception ex)
  {
    // Strips reflection and type-initializer wrappers so the message names the real error. For
    // example, a constructor throwing InvalidOperationException reads "The constructor threw
    // InvalidOperationException: …" rather than naming TargetInvocationException.
    while (ex is TargetInvocationException or TypeInitializationException && ex.InnerException is not null)
      ex = ex.InnerException;

    return new(Error, ThrewId, $"{member} threw {ex.GetType().Name}: {ex.Message}");
  }
}
