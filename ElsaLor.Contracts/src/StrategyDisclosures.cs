namespace ElsaLor.Contracts;

/// <summary>
/// A strategy's standing statements about itself, as the catalog entry carries them:
/// what it trades that is risky, a ceiling it pins in code, and why it cannot run
/// unattended. A client presents these on the strategy screen, before the user decides
/// anything.
/// </summary>
/// <param name="Tier">The risk tier.</param>
/// <param name="Text">The disclosure, in the strategy's own words.</param>
/// <param name="Risky">
/// True marks a statement that belongs on the presented risk summary; false a disclosure.
/// </param>
public sealed record StrategyDisclosure(
    string Tier,
    string Text,
    bool Risky);

/// <param name="Statements">Every disclosure the strategy carries, in its declared order.</param>
/// <param name="MaxQuantityLiteral">
/// A quantity ceiling the strategy pins as a literal — so a client can check a proposed
/// run against it without holding a copy of the declaration. Null when it carries none.
/// </param>
/// <param name="LiveRefusals">Why the runner will not run it unattended today — the runner's own notes.</param>
/// <param name="UsesEconomicEvents">
/// Whether the strategy runs in economic-event mode. Null when not stated.
/// </param>
public sealed record StrategyDisclosures(
    IReadOnlyList<StrategyDisclosure> Statements,
    int? MaxQuantityLiteral,
    IReadOnlyList<string> LiveRefusals,
    bool? UsesEconomicEvents = null);
