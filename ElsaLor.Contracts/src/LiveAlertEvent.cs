using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

/// <summary>
/// The runner has shut itself down because it could no longer account for what the
/// broker account holds.
/// </summary>
/// <param name="Reason">
/// Why the run stopped, carried so a client that showed the alert can say which it was
/// without inferring.
/// </param>
/// <param name="Message">The failure itself, in full — the same text the alert sent.</param>
/// <param name="OpenPositions">
/// Every position the account still held at that moment, as broker descriptions. Empty
/// when the refusal arrived before the loop had taken the first look at the account.
/// </param>
/// <param name="WorkingOrders">
/// Every order the account still held at that moment, as broker descriptions. Empty
/// under the same condition as <paramref name="OpenPositions"/>.
/// </param>
public sealed record LiveAlertEvent(
    string Reason,
    string Message,
    IReadOnlyList<string> OpenPositions,
    IReadOnlyList<string> WorkingOrders)
{
    /// <summary>
    /// As with the approval event, the tag serializes first. Being get-only with no matching
    /// constructor parameter, it is written out but not read back when deserializing.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "alert";
}
