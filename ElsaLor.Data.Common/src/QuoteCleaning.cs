using System.Collections.Frozen;

namespace ElsaLor.Data.Common;

/// <summary>
/// Each post-envelope quote reject a run's data runs through is named (the `--disable-cleaning`
/// flags a run is tested with); this is the set of rules a run switches off.
/// </summary>
public sealed class QuoteCleaning
{
    /// <summary>
    /// Every member of the enum. If a member has no NameOf arm, building Names throws when the type
    /// initializes.
    /// </summary>
    private static readonly QuoteRule[] Rules = Enum.GetValues<QuoteRule>();

    /// <summary>Nothing disabled - every rule on.</summary>
    public static QuoteCleaning AllOn { get; } = new(FrozenSet<QuoteRule>.Empty);

    /// <summary>The names a disable flag may carry, for error messages and the CLI's docs.</summary>
    public static IReadOnlyList<string> Names { get; } =
        Array.AsReadOnly(Rules.Select(NameOf).ToArray());

    /// <summary>
    /// Private: instances come only from AllOn and Disable, so Disabled is always a frozen set.
    /// </summary>
    private QuoteCleaning(FrozenSet<QuoteRule> disabled) => Disabled = disabled;

    /// <summary>The rules this configuration switches off.</summary>
    public IReadOnlySet<QuoteRule> Disabled { get; }

    /// <summary>Whether a rule is applied.</summary>
    public bool IsOn(QuoteRule rule) => !Disabled.Contains(rule);

    /// <returns>The rule's name - the key on every disable flag surface</returns>
    public static string NameOf(QuoteRule rule) => rule switch
    {
        QuoteRule.ItmZeroBid => "itm-zero-bid",
        QuoteRule.LostQuote => "lost-quote",
        QuoteRule.PulledQuote => "pulled-quote",
        QuoteRule.BlownOutQuote => "blown-out-quote",
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, null),
    };

    /// <returns>The configuration for a run's <c>--disable-cleaning</c> flags</returns>
    /// <remarks>
    /// `all` switches every rule off. Anything else must be a rule's <see cref="NameOf"/>, so a
    /// misspelt switch cannot silently run the cleaning it meant to disable.
    /// </remarks>
    public static QuoteCleaning Disable(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var disabled = new HashSet<QuoteRule>();
        foreach (var name in names)
        {
            // The match is case-sensitive. "all" may sit alongside other names, and the set union
            // makes the overlap harmless.
            if (name == "all")
            {
                disabled.UnionWith(Rules);
                continue;
            }

            // Cast to nullable so that a miss yields null, not the enum's default member, which
            // would silently disable a real rule.
            var rule = Rules.Cast<QuoteRule?>().FirstOrDefault(r => NameOf(r!.Value) == name);
            if (rule is null)
            {
                throw new ArgumentException(
                    $"Unknown quote-cleaning rule '{name}'. Valid names: {string.Join(", ", Names)}, all.",
                    nameof(names));
            }

            disabled.Add(rule.Value);
        }

        // An empty name list gives nothing disabled. That equals AllOn in effect, but is a
        // separate instance.
        return new QuoteCleaning(disabled.ToFrozenSet());
    }
}
