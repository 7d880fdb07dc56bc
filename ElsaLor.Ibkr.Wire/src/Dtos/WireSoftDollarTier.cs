/*
 * Record holding a name and value pair, both defaulting to empty.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;
public sealed record WireSoftDollarTier {
  public string Name { get; init; } = "";
  public string Value { get; init; } = "";
}
