/*
 * Camel-case JSON options that EventWriter applies to each event line.
 */
using System.Text.Json;

namespace ElsaLor.Cli.Output;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
