using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using ElsaLor.Backtesting;
using ElsaLor.Cli.Backtest;
using ElsaLor.Data.Common;
using ElsaLor.Data.TimescaleDb;
using ElsaLor.Options;
using ElsaLor.Contracts;
using ElsaLor.Live;

namespace ElsaLor.Cli.Input;

/// <summary>
/// Reads one run-spec into a <see cref="RunSpec"/>. The spec comes from a file when
/// <c>--config &lt;path&gt;</c> is given, and from stdin otherwise.
/// </summary>
public static class RunSpecReader
{
    /// <summary>Returns the config-file path from <c>--config &lt;path&gt;</c>, or null for stdin.</summary>
    public static string? ConfigPath(string[] args) => GetArg(args, "--config");

    /// <summary>
    /// Reads the run-spec text from <c>--config &lt;path&gt;</c> when given, else from
    /// <paramref name="stdin"/>. Throws if it comes back empty.
    /// </summary>
    public static string ReadSpecText(string[] args, TextReader stdin)
    {
        string? path = ConfigPath(args);
        // A missing or unreadable config file throws here from File.ReadAllText. Without --config,
        // all of stdin is read, so the call blocks until the input stream is closed.
        string text = path is not null ? File.ReadAllText(path) : stdin.ReadToEnd();
        // Whitespace-only input counts as empty. This is the one difference from ReadCompileInput.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("No run-spec provided (empty stdin and no --config <path>).");
        return text;
    }

    /// <summary>
    /// Reads a compile harness's input as raw text, from <c>--config &lt;path&gt;</c>
    /// when given, else from stdin. Unlike <see cref="ReadSpecText"/>, this does NOT throw
    /// on an empty input.
    /// </summary>
    public static string ReadCompileInput(string[] args, TextReader stdin)
    {
        string? path = ConfigPath(args);
        return path is not null ? File.ReadAllText(path) : stdin.ReadToEnd();
    }

    /// <summary>Returns the connection-string override from <c>--connection &lt;value&gt;</c>, or null.</summary>
    public static string? ConnectionOverride(string[] args) => GetArg(args, "--connection");

    /// <summary>Returns the feed-URL override from <c>--feed-url &lt;value&gt;</c>, or null.</summary>
    public static string? FeedUrlOverride(string[] args) => GetArg(args, "--feed-url");

    /// <summary>Parses a run-spec JSON document into a validated <see cref="RunSpec"/>. Throws on invalid input.</summary>
    public static RunSpec ParseJson(string json)
    {
        // AddJsonStream takes a stream, so the text is re-encoded as UTF-8. Build reads the stream
        // before it is disposed at the end of the method.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var config = new ConfigurationBuilder()
            .AddJsonStream(stream)
            .Build();

        // Only the strategy gets its settings twice: once as a configuration section, where values
        // are flattened to strings, and once as the raw JSON element, which keeps types and
        // nesting. Fill model, commission and broker get only the section.
        var spec = new RunSpec
        {
            Mode = config["mode"] ?? "",
            Strategy = ReadComponent(config.GetSection("strategy"), ExtractSettingsJson(json, "strategy")),
            Backtest = config.GetSection("backtest").Exists() ? ReadBacktest(config.GetSection("backtest")) : null,
            Live = config.GetSection("live").Exists() ? ReadLive(config.GetSection("live")) : null,
            EconomicEvents = ReadEconomicEvents(json),
        };
        // Validate runs last. Errors from the section readers, such as a malformed economicEvents
        // or disabledQuoteRules, throw before it and never reach it.
        spec.Validate();
        return spec;
    }

    /// <summary>
    /// Reads the settings capture for ONE component named in the spec document. The
    /// document property <paramref name="component"/> must point at an object that has a
    /// <c>settings</c> property. That property is returned as a detached clone. Returns
    /// null when it is absent in any shape.
    /// </summary>
    private static JsonElement? ExtractSettingsJson(string json, string component)
    {
        // The document is parsed separately from the configuration. The element is cloned because
        // a JsonElement is unusable once its JsonDocument is disposed.
        using var doc = JsonDocument.Parse(json);
        // A root that is not an object, a missing or non-object component, or no settings key all
        // give null. "settings": null gives a Null-kind element, not null.
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty(component, out JsonElement c)
            && c.ValueKind == JsonValueKind.Object
            && c.TryGetProperty("settings", out JsonElement s))
            return s.Clone();
        return null;
    }

    /// <summary>
    /// Reads the <c>economicEvents</c> side channel. Returns null when the key is absent
    /// or null. Otherwise returns the wire payload, with missing sub-properties defaulted
    /// (no known-through entries, no events). A payload that does not parse is a
    /// run-refusing argument error.
    /// </summary>
    private static EconomicEventsPayload? ReadEconomicEvents(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // An explicit "economicEvents": null is treated exactly like an absent key.
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("economicEvents", out JsonElement section)
            || section.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        try
        {
            EconomicEventsPayload? parsed = JsonSerializer.Deserialize<EconomicEventsPayload>(
                section, EconomicEventsPayload.JsonOptions);
            // Defaulting the two collections means callers never see null for them on a parsed
            // payload.
            return parsed is null ? null : parsed with
            {
                KnownThrough = parsed.KnownThrough ?? new Dictionary<string, string>(),
                Events = parsed.Events ?? [],
            };
        }
        catch (JsonException e)
        {
            // Only JsonException is converted, so a bad payload is reported like other spec
            // errors.
            throw new ArgumentException("economicEvents is malformed: " + e.Message, e);
        }
    }

    private static ComponentSpec ReadComponent(IConfigurationSection s, JsonElement? settingsJson = null) =>
        new(s["type"] ?? "", s.GetSection("settings"), settingsJson);

    private static BacktestSpec ReadBacktest(IConfigurationSection s)
    {
        IConfigurationSection data = s.GetSection("data");
        // The parser only runs when the key is present. Absent means null, not a default kind.
        string? mds = s["marketDataSource"];
        var backtest = new BacktestSpec
        {
            Start = s["start"] ?? "",
            End = s["end"] ?? "",
            StartingCapital = s.GetValue("startingCapital", 100_000m),
            FitStartingCapital = s.GetValue("fitStartingCapital", false),

            // Absent fillModel or commission sections fall back to these named built-ins, with no
            // settings keys.
            FillModel = s.GetSection("fillModel").Exists() ? ReadComponent(s.GetSection("fillModel")) : new ComponentSpec("MarketableLimit", EmptySection),
            Commission = s.GetSection("commission").Exists() ? ReadComponent(s.GetSection("commission")) : new ComponentSpec("PerContract", EmptySection),

            // `underlying` is the OPTIONAL exchange descriptor. When it is absent, the
            // spot-inferred default applies. When it is present, it is validated up front.
            Underlying = ReadUnderlying(data),

            OutputDir = s["outputDir"],
            MarketDataSource = mds is null ? null : MarketDataSourceKindParser.Parse(mds),
            QuoteCleaning = ReadQuoteCleaning(s),
        };
        return backtest;
    }

    /// <summary>
    /// Reads <c>disabledQuoteRules</c>, the quote-cleaning switch (<see cref="QuoteCleaning"/>).
    /// When it is OMITTED, the complete rule set applies. When it is present, it must be an
    /// explicit list of rule NAMES to turn off. Anything other than a string array is a
    /// run-refusing error.
    /// </summary>
    private static QuoteCleaning ReadQuoteCleaning(IConfigurationSection backtest)
    {
        IConfigurationSection list = backtest.GetSection("disabledQuoteRules");
        if (!list.Exists())
            return QuoteCleaning.AllOn;
        // It must BE an array: children keyed 0..n-1 and no scalar value of its own.
        var items = list.GetChildren().ToList();
        // Configuration flattens a JSON array into child keys "0", "1", ... with no value of its
        // own. A scalar has a value, and an object has non-numeric keys, so both fail. GetChildren
        // orders numeric keys numerically, so a list of ten or more still lines up with 0..n-1.
        bool wellFormed = string.IsNullOrEmpty(list.Value)
            && items.Select(c => c.Key).SequenceEqual(Enumerable.Range(0, items.Count).Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (!wellFormed)
            throw new ArgumentException("backtest.disabledQuoteRules must be an array of rule names.");
        // An entry without a string value is passed on as an empty name.
        return QuoteCleaning.Disable(items.Select(c => c.Value ?? ""));
    }

    /// <summary>
    /// Reads the OPTIONAL <c>underlying</c> object of the <c>data</c> section.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Without <c>roots</c>, a <c>symbol</c> names a known underlying through
    /// <see cref="OptionUnderlying.ForSymbol"/>. With <c>roots</c>, the full descriptor is
    /// built outright. In that case <c>symbol</c>, <c>catalogExchange</c> and the three
    /// enum fields are required.
    /// </para>
    /// <para>Returns null when <c>underlying</c> is absent: the spot-inferred default.</para>
    /// </remarks>
    private static OptionUnderlying? ReadUnderlying(IConfigurationSection data)
    {
        IConfigurationSection section = data.GetSection("underlying");
        if (!section.Exists())
            return null;

        // An absent roots and an empty roots array both select the symbol-lookup path.
        string[] roots = section.GetSection("roots").Get<string[]>() ?? [];
        string? symbol = section["symbol"];

        if (roots.Length == 0)
        {
            if (symbol is null)
                throw new ArgumentException(
                    "backtest.data.underlying: name a known underlying with `symbol`, or give a full "
                    + "descriptor including `roots`.");
            return OptionUnderlying.ForSymbol(symbol);
        }

        // catalogExchange is checked before symbol, so a descriptor missing both reports the
        // exchange first.
        string exchange = section["catalogExchange"]
            ?? throw new ArgumentException("backtest.data.underlying.catalogExchange is required.");

        // Defaults apply when omitted: USD, multiplier 100, strike tick 0.5. Roots are
        // upper-cased, so "spx" and "SPX" give the same root.
        return new OptionUnderlying(
            Symbol: symbol ?? throw new ArgumentException("backtest.data.underlying.symbol is required."),
            CatalogExchange: exchange,
            BrokerExchange: section["brokerExchange"] ?? exchange,   // a missing venue == the catalog's venue
            Currency: section["currency"] ?? "USD",
            OptionMultiplier: section.GetValue("optionMultiplier", 100m),
            StrikeTick: section.GetValue("strikeTick", 0.5m),
            Roots: roots.Select(r => new Root(r.ToUpperInvariant())).ToArray(),
            Exercise: RequiredEnum<ExerciseStyle>(section, "exerciseStyle"),
            Settlement: RequiredEnum<SettlementKind>(section, "settlement"),
            AssetClass: RequiredEnum<UnderlyingAssetClass>(section, "assetClass"));
    }

    private static T RequiredEnum<T>(IConfigurationSection u, string key) where T : struct, Enum
    {
        // Blank counts as missing. Both errors list the accepted names of T.
        string? raw = u[key];
        if (string.IsNullOrWhiteSpace(raw))
            throw new ArgumentException(
                $"backtest.data.underlying.{key} is required when `roots` is given " +
                $"(one of: {string.Join(", ", Enum.GetNames<T>())}).");
        if (!Enum.TryParse<T>(raw, ignoreCase: true, out T parsed))
            throw new ArgumentException(
                $"backtest.data.underlying.{key}: '{raw}' is not one of {string.Join(", ", Enum.GetNames<T>())}.");
        return parsed;
    }

    private static LiveSpec ReadLive(IConfigurationSection s)
    {
        var live = new LiveSpec
        {
            Broker = ReadComponent(s.GetSection("broker")),
            // Unlike the underlying enums, a missing or unrecognised environment gives null here
            // instead of throwing.
            Environment = Enum.TryParse<BrokerEnvironment>(
                s.GetSection("broker")["environment"], ignoreCase: true, out var env) ? env : null,
            Limits = s.GetSection("limits").Exists()
                ? s.GetSection("limits").Get<LiveLimitsSpec>()
                : null,
            AdoptExistingPositions = s.GetValue("adoptExistingPositions", false),
            Approval = s.GetSection("approval").Exists()
                ? s.GetSection("approval").Get<LiveApprovalSpec>()
                : null,
        };
        return live;
    }

    /// <summary>Returns the value following the first occurrence of <paramref name="name"/> in <paramref name="args"/>, or null.</summary>
    private static string? GetArg(string[] args, string name)
    {
        // The loop stops one short of the end, so a flag given as the last argument has no value
        // and yields null. Matching ignores case, and the first occurrence wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    /// <summary>An empty section for the built-in fill model / commission components, using their positional defaults.</summary>
    private static readonly IConfigurationSection EmptySection =
        new ConfigurationBuilder().Build().GetSection("none");
}
