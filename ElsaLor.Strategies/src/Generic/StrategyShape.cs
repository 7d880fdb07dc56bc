using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Natural-debit ceiling for defined-risk entries; always a debit limit.
/// </summary>
public sealed record NaturalDebitLimit : EntryLimit
{
    /// <summary>Maximum allowed natural debit.</summary>
    public required decimal MaxDebit { get; init; }

    /// <summary>
    /// Fixed at true, so this limit is never treated as a credit limit.
    /// </summary>
    public override bool IsDebit => true;
}

/// <summary>Stop-loss config, polymorphic on the `kind` JSON discriminator.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(CreditStop), "stop")]
public abstract record StopConfig;

/// <summary>Stop expressed as a multiple of the credit received.</summary>
public sealed record CreditStop : StopConfig
{
    /// <summary>Mark field the trigger evaluates; defaults to "credit".</summary>
    public string Basis { get; init; } = "credit";

    /// <summary>
    /// Scales the credit received. For example, 2 with a 1.50 credit puts the trigger at a 3.00
    /// mark.
    /// </summary>
    public required decimal Multiple { get; init; }
}

/// <summary>Profit-target config, polymorphic on the `kind` JSON discriminator.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FractionTarget), "fraction")]
public abstract record ProfitTargetConfig;

/// <summary>Profit target expressed as a fraction of the credit received.</summary>
public sealed record FractionTarget : ProfitTargetConfig
{
    /// <summary>
    /// The fraction of the credit received. For example, 0.5 on a 1.20 credit targets 0.60.
    /// </summary>
    public required decimal Value { get; init; }
}

/// <summary>Time-exit config, polymorphic on the `kind` JSON discriminator:
/// `closeAt` and `closeAtDte`.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(CloseAtTime), "closeAt")]
[JsonDerivedType(typeof(CloseAtDte), "closeAtDte")]
public abstract record TimeExitConfig;

/// <summary>Close the spread at/after the given wall-clock time.</summary>
public sealed record CloseAtTime : TimeExitConfig
{
    /// <summary>
    /// Kept as raw text; nothing here checks its time format.
    /// </summary>
    public required string Et { get; init; }
}

/// <summary>Close the spread when dte &lt;= Dte at/after the given wall-clock time.</summary>
public sealed record CloseAtDte : TimeExitConfig
{
    /// <summary>
    /// The rule is dte &lt;= Dte, so 0 fires only on expiration day.
    /// </summary>
    public required int Dte { get; init; }
    public required string Et { get; init; }
}
