namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Canonical names for <see cref="Condition.Op"/>. This class is the C# list of the
/// operators that conditions accept.
/// </summary>
public static class ConditionOps
{
	/// <summary>Left is strictly greater than right at the current bar.</summary>
	public const string Above = "above";

	/// <summary>Left is strictly less than right at the current bar.</summary>
	public const string Below = "below";

	/// <summary>Left crossed upward through right on this bar (was &lt;=, now &gt;).</summary>
	public const string CrossesAbove = "crossesAbove";

	/// <summary>Left crossed downward through right on this bar (was &gt;=, now &lt;).</summary>
	public const string CrossesBelow = "crossesBelow";

	/// <summary>
	/// OrdinalIgnoreCase, together with the Trim in IsValid, accepts any casing and surrounding
	/// whitespace. Normalize lowercases its input so it maps the same inputs to canonical names. A
	/// name added here also needs its own case in Normalize, or it will fall through to
	/// crossesBelow.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<string> All =
		new(
		[
			Above, Below, CrossesAbove, CrossesBelow,
		],
		System.StringComparer.OrdinalIgnoreCase);

	/// <summary>True when <paramref name="op"/> is one of the four accepted operators.</summary>
	public static bool IsValid(string? op) => op is not null && All.Contains(op.Trim());

	/// <summary>Normalises a user-supplied op to its canonical casing; unknown ops collapse to <see cref="CrossesBelow"/>.</summary>
	public static string Normalize(string op) => op.Trim().ToLowerInvariant() switch
	{
		"above"        => Above,
		"below"        => Below,
		"crossesabove" => CrossesAbove,
		_              => CrossesBelow,
	};
}
