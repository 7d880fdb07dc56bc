using System;
using System.Linq;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Evaluates a <see cref="ConditionBlock"/> of <c>All</c> clauses against a bar's
/// <see cref="IndicatorBank"/> + spot price. The rule block is purely declarative;
/// this class is the interpreter.
/// </summary>
/// <remarks>
/// Two outputs per bar:
/// <list type="bullet">
/// <item><see cref="Level"/> - the AND of every condition on this bar (true/false).
/// Filters and exit-dominance use this: "are we currently in a favourable state?"</item>
/// <item><see cref="Edged"/> - <c>true</c> only on the bar where the conjunction transitions
/// from false to true. Entries use this: "did we just enter the signal zone?" This prevents
/// the same conjunction from firing every bar it stays true.</item>
/// </list>
/// <para>
/// A condition is only meaningful once BOTH sides have a value for the current bar - warm-up
/// returns <c>false</c> for that bar rather than evaluating on a default zero.
/// </para>
/// </remarks>
public sealed class ConditionEvaluator
{
	private readonly Condition[] _conditions;
	private readonly string[] _ops;            // canonical op, indexed by condition
	private readonly double[] _prevLeft;
	private readonly double[] _prevRight;
	private readonly bool[] _hasPrev;

	private bool _prevLevel;

	/// <summary>Builds an evaluator for the given block. Conditions are normalised once.</summary>
	public ConditionEvaluator(ConditionBlock block)
	{
		ArgumentNullException.ThrowIfNull(block);
		// The array is copied once here, so later changes to block.All do not affect this
		// evaluator.
		this._conditions = block.All.ToArray();
		// Ops are normalised once here rather than on every bar. Any unrecognised op becomes
		// crossesBelow.
		this._ops        = [.. this._conditions.Select(c => ConditionOps.Normalize(c.Op))];
		this._prevLeft   = new double[this._conditions.Length];
		this._prevRight  = new double[this._conditions.Length];
		// Every slot starts false, so a crossing can never fire on the first bar a condition has
		// values.
		this._hasPrev    = new bool[this._conditions.Length];
	}

	/// <summary>True when EVERY condition of the current bar holds.</summary>
	public bool Level { get; private set; }

	/// <summary>True only on the bar where the conjunction just transitioned false->true.</summary>
	public bool Edged { get; private set; }

	/// <summary>Evaluates the block against the current bar and advances internal state.</summary>
	/// <param name="bank">The caller's indicator bank, already updated for this bar.</param>
	/// <param name="spot">Current spot price - the value used by operands of kind <c>spot</c>.</param>
	public void Update(IndicatorBank bank, decimal spot)
	{
		ArgumentNullException.ThrowIfNull(bank);
		var level = true;
		for (var i = 0; i < this._conditions.Length; i++)
		{
			// &= does not short-circuit. Every condition is evaluated on every bar, so each one's
			// crossing history stays current even after an earlier condition has already failed.
			level &= this.Evaluate(i, bank, spot);
		}

		// This must be read before _prevLevel is overwritten. With an empty block, level is true
		// on every bar, so Edged is true only on the first Update.
		this.Edged    = level && !this._prevLevel;
		this.Level    = level;
		this._prevLevel = level;
	}

	/// <summary>
	/// Point-in-time level of the block. Unlike <see cref="Update"/> this does not advance the
	/// <c>crossesAbove</c> tracking state - intended for UI/inspect callers that evaluate
	/// against indicator snapshots between bars.
	/// </summary>
	public bool PeekLevel(IndicatorBank bank, decimal spot)
	{
		ArgumentNullException.ThrowIfNull(bank);
		for (var i = 0; i < this._conditions.Length; i++)
		{
			var c = this._conditions[i];
			var l = bank.Value(c.Left, spot);
			var r = bank.Value(c.Right, spot);
			// This stops at the first missing or false condition and writes no state, so calling
			// it between bars leaves the crossing history untouched.
			if (l is not { } lv || r is not { } rv)
			{
				return false;
			}

			if (!Compare(i, lv, rv))
			{
				return false;
			}
		}
		return true;
	}

	private bool Evaluate(int i, IndicatorBank bank, decimal spot)
	{
		var c = this._conditions[i];
		var l = bank.Value(c.Left, spot);
		var r = bank.Value(c.Right, spot);

		if (l is not { } lv || r is not { } rv)
		{
			// Warm-up: without both sides there is no truth value this bar, and a prior
			// frame of (prevLeft, prevRight) must not be compared against the new one.
			this._hasPrev[i] = false;
			return false;
		}

		// Compare must run before the previous values are replaced, because the crossing ops read
		// them.
		var result = this.Compare(i, lv, rv);
		this._prevLeft[i]  = lv;
		this._prevRight[i] = rv;
		this._hasPrev[i]   = true;
		return result;
	}

	/// <summary>
	/// Equality counts as the "before" side. Take prev (left 10, right 10) and now (left 11, right
	/// 10): crossesAbove is true, but crossesBelow is false.
	/// </summary>
	private bool Compare(int i, double l, double r) => this._ops[i] switch
	{
		ConditionOps.Above       => l > r,
		ConditionOps.Below       => l < r,
		ConditionOps.CrossesAbove => this._hasPrev[i] && this._prevLeft[i] <= this._prevRight[i] && l > r,
		_                         => this._hasPrev[i] && this._prevLeft[i] >= this._prevRight[i] && l < r, // CrossesBelow
	};
}
