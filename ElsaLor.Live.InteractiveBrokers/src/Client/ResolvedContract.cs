namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// A resolved contract = conId + marketRuleId.
/// MarketRuleId null until a resolution reports one.
/// </summary>
public sealed record ResolvedContract(int ConId, int? MarketRuleId);
