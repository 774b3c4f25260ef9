/*
 * Maps a module's JSON manifest onto properties through the camel-case names in the attributes, so
 * the JSON keys must match those names.
 */
using System.Text.Json.Serialization;

namespace QuaveMex.App.Models;

public sealed class ModuleManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a manifest that omits this key is treated as needing administrator
    /// rights.
    /// </summary>
    [JsonPropertyName("requiresAdmin")]
    public bool RequiresAdmin { get; set; } = true;

    [JsonPropertyName("actions")]
    public List<ModuleAction> Actions { get; set; } = [];
}
