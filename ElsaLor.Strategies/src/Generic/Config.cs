using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElsaLor.Core.Calendars;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// One group of legs with its own sizing, entry limit, exits and entry condition.
/// </summary>
public sealed record LegGroup
{
    /// <summary>Optional display name.</summary>
    public string? Name { get; init; }

    public Sizing? Sizing { get; init; }

    public required IReadOnlyList<Leg> Legs { get; init; }

    public required EntryLimit EntryLimit { get; init; }
    public StopConfig? StopLoss { get; init; }
    public ProfitTargetConfig? ProfitTarget { get; init; }
    public TimeExitConfig? TimeExit { get; init; }
    public EventExitConfig? EventExit { get; init; }

    /// <summary>The group's entry condition.</summary>
    public ConditionBlock? When { get; init; }

    /// <summary>Legs grouped by normalized right, in order of first appearance.</summary>
    public IReadOnlyList<LegSide> Sides()
    {
        // Records each right when first seen, since Dictionary enumeration order is not
        // guaranteed.
        var firstIndex = new List<string>();
        // Ordinal comparison fits because keys are already normalized; rights that normalize alike
        // share one side.
        var byRight = new Dictionary<string, List<Leg>>(StringComparer.Ordinal);
        foreach (var leg in Legs)
        {
            var right = GenericStrategyConfig.Normalized(leg.Right);
            // A new right gets its list and its place in first-seen order together.
            if (!byRight.TryGetValue(right, out var group)) { byRight[right] = group = []; firstIndex.Add(right); }
            group.Add(leg);
        }
        // Each side keeps its legs in input order; empty Legs gives an empty list.
        return [.. firstIndex.Select(r => new LegSide(r, byRight[r]))];
    }
}

/// <summary>
/// Per-group event exit: positions are flattened <c>MinutesBefore</c> minutes ahead of events
/// of the listed kinds.
/// </summary>
public sealed record EventExitConfig
{
    /// <summary>Event kinds to flatten before.</summary>
    public required IReadOnlyList<string> Kinds { get; init; }

    /// <summary>How many minutes ahead of the event's minute the flatten fires.</summary>
    public required int MinutesBefore { get; init; }
}

/// <summary>
/// The whole settings document of a strategy defined as configuration: what it may trade, the band
/// it streams, when it enters and the groups of legs it opens.
/// </summary>
public sealed record GenericStrategyConfig
{
    /// <summary>
    /// Web defaults read camelCase case-insensitively. A host may not write a discriminator first,
    /// so metadata is accepted anywhere in its object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { AllowOutOfOrderMetadataProperties = true };

    public required UniverseConfig Universe { get; init; }
    public required BandConfig Band { get; init; }
    public required EntryConfig Entry { get; init; }
    public required IReadOnlyList<LegGroup> Groups { get; init; }

    /// <summary>True when the entry gates on event days or any group exits ahead of events.</summary>
    [JsonIgnore]
    public bool UsesEconomicEvents => Entry.EventDays is not null || Groups.Any(g => g.EventExit is not null);

    /// <summary>
    /// Reads the raw settings; missing settings and malformed JSON are refused as bad input.
    /// </summary>
    public static GenericStrategyConfig FromJson(JsonElement? settings)
    {
        if (settings is not { ValueKind: JsonValueKind.Object } json)
            throw new ArgumentException("strategy.settings: a generic strategy needs its settings object.");
        try
        {
            return json.Deserialize<GenericStrategyConfig>(JsonOptions)!;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            // An abstract record without its discriminator surfaces as NotSupportedException.
            throw new ArgumentException($"strategy.settings: {e.Message}", e);
        }
    }

    /// <summary>Collects every problem of the settings, then throws once listing them all.</summary>
    public void Validate()
    {
        var errors = new List<string>();
        if (Universe.Roots is null || Universe.Roots.Count == 0)
            errors.Add("universe.roots: list at least one root.");
        if (Universe.Dte is null && (Universe.DteMin is null || Universe.DteMax is null))
            errors.Add("universe: give either 'dte' or both 'dteMin' and 'dteMax'.");
        else if ((Universe.Dte ?? Universe.DteMin) < 0 || Universe.DteMax < Universe.DteMin)
            errors.Add("universe: days to expiry must be >= 0, and 'dteMin' <= 'dteMax'.");
        if (Band.AroundSpotPct <= 0m)
            errors.Add("band.aroundSpotPct: must be > 0.");
        Entry.Validate(errors);
        if (Groups.Count == 0)
            errors.Add("groups: list at least one group.");
        for (var i = 0; i < Groups.Count; i++)
            ValidateGroup(Groups[i], $"groups[{i}]", errors);
        if (errors.Count > 0)
            throw new ArgumentException("Invalid generic strategy settings:\n" + string.Join("\n", errors));
    }

    private static void ValidateGroup(LegGroup group, string path, List<string> errors)
    {
        if (group.Legs.Count == 0)
            errors.Add($"{path}.legs: list at least one leg.");
        for (var j = 0; j < group.Legs.Count; j++)
        {
            var leg = group.Legs[j];
            var legPath = $"{path}.legs[{j}]";
            var sell = IsSide(leg, "sell");
            if (!sell && !IsSide(leg, "buy"))
                errors.Add($"{legPath}.side: must be 'buy' or 'sell' (got '{leg.Side}').");
            if (Normalized(leg.Right) is not ("call" or "put"))
                errors.Add($"{legPath}.right: must be 'call' or 'put' (got '{leg.Right}').");
            if (leg.Quantity < 1)
                errors.Add($"{legPath}.quantity: must be >= 1.");
            // A wing is priced off the sold strike, and a premium window picks the sold contract.
            if (sell && leg.Select is WingSelect)
                errors.Add($"{legPath}.select: 'wing' selects a buy leg only.");
            if (!sell && leg.Select is PremiumSpreadSelect)
                errors.Add($"{legPath}.select: 'premiumSpread' selects the sell leg only.");
            if (leg.Select is OffsetFromSpotSelect { Points: null, Pct: null })
                errors.Add($"{legPath}.select: 'offsetFromSpot' needs 'points' or 'pct'.");
        }

        // Each right is one side, anchored on exactly one sold contract that carries its select rule.
        foreach (var side in group.Sides())
        {
            var sells = side.Legs.Count(l => IsSide(l, "sell"));
            if (sells != 1)
                errors.Add($"{path}.legs: the {side.Right} side needs exactly one sell leg (got {sells}).");
        }

        if (group.Sizing is null)
            errors.Add($"{path}.sizing: is required.");
        else if (group.Sizing.NeedsBoundedRisk && group.Sides().Any(s =>
                     s.Legs.All(l => IsSide(l, "sell")) && s.Legs.All(l => l.Select is not PremiumSpreadSelect)))
            errors.Add($"{path}.sizing: 'pctOfNetLiq' needs a bought leg on every side, so the loss is bounded.");

        group.When?.Validate($"{path}.when", errors);
        if (group.EventExit is { } exit)
        {
            ValidateEventKinds(exit.Kinds, $"{path}.eventExit.kinds", errors);
            if (exit.MinutesBefore < 0)
                errors.Add($"{path}.eventExit.minutesBefore: must be >= 0.");
        }
    }

    /// <summary>Sides compare as the strategy reads them: ignoring case, untrimmed.</summary>
    private static bool IsSide(Leg leg, string side) => string.Equals(leg.Side, side, StringComparison.OrdinalIgnoreCase);

    /// <summary>A right as compared everywhere: trimmed and lower-cased.</summary>
    public static string Normalized(string value) => (value ?? "").Trim().ToLowerInvariant();

    /// <summary>A zero-padded 24-hour <c>HH:mm</c>, the only form entry times and windows compare by.</summary>
    public static bool TryParseHhmm(string? value) =>
        value is { Length: 5 } && TimeSpan.TryParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture, out _);

    /// <summary>At least one kind, each one the calendar knows.</summary>
    public static void ValidateEventKinds(IReadOnlyList<string> kinds, string path, List<string> errors)
    {
        if (kinds is null || kinds.Count == 0)
        {
            errors.Add($"{path}: list at least one event kind.");
            return;
        }
        for (var i = 0; i < kinds.Count; i++)
            if (!EconomicEventKindNames.TryParse(kinds[i], out _))
                errors.Add($"{path}[{i}]: '{kinds[i]}' is not a known event kind.");
    }
}

/// <summary>
/// The roots a generic strategy may trade and its days to expiry: a fixed <c>dte</c>, or the
/// window <c>dteMin</c>..<c>dteMax</c>.
/// </summary>
public sealed record UniverseConfig
{
    public required IReadOnlyList<string> Roots { get; init; }
    public int? Dte { get; init; }
    public int? DteMin { get; init; }
    public int? DteMax { get; init; }
}
