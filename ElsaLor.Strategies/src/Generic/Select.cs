using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// A strike-picking rule. <c>by</c> tags the concrete rule in JSON.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "by")]
[JsonDerivedType(typeof(DeltaSelect), "delta")]
[JsonDerivedType(typeof(DeltaRangeSelect), "deltaRange")]
[JsonDerivedType(typeof(OffsetFromSpotSelect), "offsetFromSpot")]
[JsonDerivedType(typeof(StrikeSelect), "strike")]
[JsonDerivedType(typeof(AtmSelect), "atm")]
[JsonDerivedType(typeof(WingSelect), "wing")]
[JsonDerivedType(typeof(PremiumSpreadSelect), "premiumSpread")]
public abstract record Select;

/// <summary>Delta-target selector (<c>by: "delta"</c>).</summary>
public sealed record DeltaSelect : Select
{
    /// <summary>
    /// Required, so JSON for a delta rule without a target fails to deserialize.
    /// </summary>
    public required double Target { get; init; }
}

/// <summary>
/// Delta-range selector (<c>by: "deltaRange"</c>) over [<c>min</c>, <c>max</c>] with an optional named pick.
/// </summary>
public sealed record DeltaRangeSelect : Select
{
    /// <summary>
    /// Both bounds are required; a range missing either one fails to deserialize.
    /// </summary>
    public required double Min { get; init; }
    public required double Max { get; init; }

    /// <summary>
    /// Optional named range pick.
    /// </summary>
    public string? Pick { get; init; }
}

/// <summary>Offset-from-spot selector (<c>by: "offsetFromSpot"</c>), in points or percent.</summary>
public sealed record OffsetFromSpotSelect : Select
{
    /// <summary>
    /// Both are optional; an absent value stays null, so either points or percent can be given.
    /// </summary>
    public decimal? Points { get; init; }
    public decimal? Pct { get; init; }
}
