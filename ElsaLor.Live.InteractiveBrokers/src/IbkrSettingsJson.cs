/*
 * Wraps a parsed JSON object and reads optional named settings from it. A missing or null property
 * counts as absent, and a property of the wrong kind raises ArgumentException.
 */
using System.Text.Json;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>Tolerant reader for the Brokers form JSON payload.</summary>
internal readonly struct IbkrSettingsJson
{
    readonly JsonElement _root;

    IbkrSettingsJson(JsonElement root) => _root = root;

    public static IbkrSettingsJson Parse(string json)
    {
        try
        {
            // Blank input becomes an empty object, so every lookup returns null instead of failing
            // to parse.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("Broker settings must be a JSON object.");
            // Cloning detaches the root from the document, which the using declaration disposes on
            // return.
            return new IbkrSettingsJson(doc.RootElement.Clone());
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("Broker settings are not valid JSON: " + ex.Message, ex);
        }
    }

    public string? String(string name)
    {
        if (!_root.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw new ArgumentException($"Broker setting '{name}' must be a string."),
        };
    }

    public int? Int(string name)
    {
        if (!_root.TryGetProperty(name, out var value)) return null;
        // A number that does not fit an Int32, such as 3.5 or 3000000000, fails TryGetInt32 and
        // falls through to the error arm.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var n) => n,
            JsonValueKind.Null => null,
            _ => throw new ArgumentException($"Broker setting '{name}' must be an integer."),
        };
    }
}
