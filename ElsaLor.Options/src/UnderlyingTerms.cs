namespace ElsaLor.Options;

/// <summary>When an option on the underlying can be exercised: only at expiry, or on any day before it.</summary>
public enum ExerciseStyle
{
    European,
    American,
}

/// <summary>What an exercised option delivers: cash at intrinsic value, or the underlying itself.</summary>
public enum SettlementKind
{
    Cash,
    Physical,
}

/// <summary>What the underlying is, which decides its uncovered option margin rates.</summary>
public enum UnderlyingAssetClass
{
    Index,
    Equity,
}
