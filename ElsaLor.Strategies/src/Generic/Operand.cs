using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// One side of a <see cref="Condition"/>. A closed set of indicator primitives (plus the spot
/// price and a literal constant) that the <see cref="ConditionEvaluator"/> can build and read.
/// Every concrete shape is serialised with a stable <c>src</c> discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "src")]
[JsonDerivedType(typeof(SpotOperand),   "spot")]
[JsonDerivedType(typeof(ConstOperand),  "const")]
[JsonDerivedType(typeof(SmaOperand),    "sma")]
[JsonDerivedType(typeof(EmaOperand),    "ema")]
[JsonDerivedType(typeof(WmaOperand),    "wma")]
[JsonDerivedType(typeof(HmaOperand),    "hma")]
[JsonDerivedType(typeof(RsiOperand),    "rsi")]
[JsonDerivedType(typeof(RocOperand),    "roc")]
[JsonDerivedType(typeof(MomOperand),    "mom")]
[JsonDerivedType(typeof(StdDevOperand), "stddev")]
[JsonDerivedType(typeof(ZscoreOperand), "zscore")]
[JsonDerivedType(typeof(BbandsOperand), "bbands")]
[JsonDerivedType(typeof(MacdOperand),   "macd")]
public abstract record Operand
{
	/// <summary>Reports indicator-specific field errors.</summary>
	public virtual void Validate(string path, List<string> errors) { }
}

/// <summary>The current spot price. Free series - always available.</summary>
public sealed record SpotOperand : Operand;

/// <summary>A fixed literal value, e.g. <c>rsi &lt; 30</c> uses this on the right.</summary>
public sealed record ConstOperand : Operand
{
	/// <summary>The literal value. Must be finite.</summary>
	public required double Value { get; init; }

	/// <summary>Flags NaN/Infinity.</summary>
	public override void Validate(string path, List<string> errors)
	{
		// IsInfinity covers both positive and negative infinity. NaN compares false against
		// everything, so a NaN constant would make above and below never hold.
		if (double.IsNaN(this.Value) || double.IsInfinity(this.Value))
		{
			// Errors are appended rather than thrown, so one pass can collect every problem. For
			// example, path "x" produces "x.value: must be a finite number."
			errors.Add(path + ".value: must be a finite number.");
		}
	}
}

/// <summary>Indicators that take a single period parameter.</summary>
public abstract record PeriodOperand : Operand
{
	/// <summary>Indicator period. Must be at least 1.</summary>
	public required int Period { get; init; }

	/// <summary>Flags a missing/non-positive period.</summary>
	public override void Validate(string path, List<string> errors)
	{
		// This rejects zero and every negative period. All nine period-based operands share this
		// check unless they override it.
		if (this.Period < 1)
		{
			// The message follows the same path-prefix format as ConstOperand. For example, path
			// "x" gives "x.period: must be >= 1."
			errors.Add(path + ".period: must be >= 1.");
		}
	}
}

/// <summary>Simple moving average.</summary>
public sealed record SmaOperand : PeriodOperand;

/// <summary>Exponential moving average.</summary>
public sealed record EmaOperand : PeriodOperand;

/// <summary>Weighted moving average.</summary>
public sealed record WmaOperand : PeriodOperand;

/// <summary>Hull moving average.</summary>
public sealed record HmaOperand : PeriodOperand;

/// <summary>Relative Strength Index.</summary>
public sealed record RsiOperand : PeriodOperand;

/// <summary>Rate of change.</summary>
public sealed record RocOperand : PeriodOperand;

/// <summary>Momentum (absolute change over the period).</summary>
public sealed record MomOperand : PeriodOperand;

/// <summary>Standard deviation of price over the period.</summary>
public sealed record StdDevOperand : PeriodOperand;

/// <summary>Z-score of price over the period.</summary>
public sealed record ZscoreOperand : PeriodOperand;
