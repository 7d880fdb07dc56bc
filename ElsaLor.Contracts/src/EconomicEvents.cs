namespace ElsaLor.Contracts;

/// <summary>
/// Event kind strings for the economic events wire — lowercase, stable.
/// </summary>
public static class EconomicEventKinds
{
    /// <summary>
    /// These strings are the wire values themselves, so changing one breaks existing payloads and
    /// any KnownThrough keys that use it.
    /// </summary>
    public const string Fomc = "fomc";
    public const string Cpi = "cpi";
    public const string Nfp = "nfp";

    /// <summary>
    /// Lists every kind constant so callers can enumerate or validate kinds; a new kind needs
    /// adding here as well as a constant, or it is left out of enumeration.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Fomc, Cpi, Nfp];
}

/// <summary>
/// One release at an exact instant. <see cref="Unscheduled"/> marks an
/// emergency release.
/// </summary>
public sealed record EconomicEventWire(
    string Kind,
    DateTimeOffset At,
    bool Unscheduled);

/// <summary>
/// Economic events payload: the coverage end per kind
/// (<see cref="KnownThrough"/>), the known events, and the enumeration
/// front edge (<see cref="KnownFrom"/>).
/// </summary>
public sealed record EconomicEventsPayload(
    IReadOnlyDictionary<string, string> KnownThrough,
    IReadOnlyList<EconomicEventWire> Events,
    string? KnownFrom = null)
{
    /// <summary>
    /// The lifetime floor of every enumerated range.
    /// </summary>
    public static readonly DateOnly CoverageFloor = new(2017, 3, 1);

    /// <summary>
    /// Web-default JSON options: camelCase naming + case-insensitive
    /// properties.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);
}
