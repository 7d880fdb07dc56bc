/*
 * Defines the configuration records for a generic options strategy: how strikes are selected, how
 * many contracts to trade, and what price limit to enter at. Sizing and EntryLimit are serialized
 * polymorphically by System.Text.Json, using a "mode" or "kind" property to pick the subtype.
 * Their virtual flags let code tell the variants apart without checking types.
 */
using System.Text.Json.Serialization;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Generic;

// ---------------- Strike selection ----------------

public sealed record StrikeSelect : Select
{
    public required decimal Value { get; init; }
}

public sealed record AtmSelect : Select;

/// <summary>
/// Wing strikes are positioned at specific point offsets from the main strikes
/// (e.g. [-5, 5, -10, 10]).
/// </summary>
public sealed record WingSelect : Select
{
    /// <summary>
    /// Each offset is measured from a main strike, so a main strike of 100 with offset -5 gives a
    /// wing at 95.
    /// </summary>
    public required IReadOnlyList<decimal> OffsetPoints { get; init; }
}

/// <summary>
/// Vertical-spread selection bounded by a premium window and a maximum width.
///
///   <see cref="PremiumPick.Dir"/> is &quot;max&quot; or &quot;min&quot;.
///   <see cref="PremiumPick.Target"/> is an optional number.
/// </summary>
public sealed record PremiumSpreadSelect : Select
{
    public required decimal Min { get; init; }
    public required decimal Max { get; init; }
    public required decimal MaxWidth { get; init; }
    public required PremiumPick Pick { get; init; }
}

public sealed record PremiumPick
{
    public required string Key { get; init; }
    /// <summary>&quot;max&quot; or &quot;min&quot;.</summary>
    public string? Dir { get; init; }
    /// <summary>
    /// Target is a double, unlike the decimal bounds on the spread.
    /// </summary>
    public double? Target { get; init; }
}

// ---------------- Quantity selection ----------------

[JsonPolymorphic(TypeDiscriminatorPropertyName = "mode")]
[JsonDerivedType(typeof(FixedQuantity), "fixed")]
[JsonDerivedType(typeof(PremiumAllocation), "premiumAllocation")]
[JsonDerivedType(typeof(PctOfNetLiq), "pctOfNetLiq")]
public abstract record Sizing
{
    /// <summary>
    /// Both bounds are nullable, so either may be left out of the configuration.
    /// </summary>
    public int? Min { get; init; }
    public int? Max { get; init; }

    /// <summary>
    /// This is a computed, get-only property, so System.Text.Json writes it out but ignores it on
    /// read. Among the sizing types here, only PctOfNetLiq returns true.
    /// </summary>
    public virtual bool NeedsBoundedRisk
    {
        get => false;
    }
}

public sealed record FixedQuantity : Sizing
{
    public required int Contracts { get; init; }
}

public sealed record PremiumAllocation : Sizing
{
    public required decimal Amount { get; init; }
}

public sealed record PctOfNetLiq : Sizing
{
    public required decimal Pct { get; init; }
    public override bool NeedsBoundedRisk
    {
        get => true;
    }
}

// ---------------- Entry limit ----------------

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FixedCreditLimit), "fixed")]
[JsonDerivedType(typeof(NaturalCreditLimit), "natural")]
[JsonDerivedType(typeof(FixedDebitLimit), "fixedDebit")]
[JsonDerivedType(typeof(NaturalDebitLimit), "naturalDebit")]
public abstract record EntryLimit
{
    /// <summary>
    /// The credit limits inherit false; FixedDebitLimit overrides this to true.
    /// </summary>
    public virtual bool IsDebit
    {
        get => false;
    }
}

public sealed record FixedCreditLimit : EntryLimit
{
    public required decimal Credit { get; init; }
}

public sealed record NaturalCreditLimit : EntryLimit
{
    public required decimal MinCredit { get; init; }
}

public sealed record FixedDebitLimit : EntryLimit
{
    public required decimal Debit { get; init; }
    public override bool IsDebit
    {
        get => true;
    }
}
