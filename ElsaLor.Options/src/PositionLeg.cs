namespace ElsaLor.Options;

/// <summary>One leg of a spread: an option contract, how many contracts, and what the fills averaged.</summary>
public sealed record PositionLeg(OptionContract Contract, int Quantity, decimal AveragePrice);
