using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace ElsaLor.Cli;

/// <summary>
/// A named registry component plus its settings, read from the params document.
/// </summary>
public sealed record ComponentSpec(
    string Type,
    IConfigurationSection Settings,
    // The raw settings value kept alongside Settings, when the reader has one.
    // Optional, because a reader without such a view passes null.
    JsonElement? SettingsJson = null);
