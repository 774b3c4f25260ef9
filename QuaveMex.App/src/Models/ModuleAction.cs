using System.Text.Json.Serialization;

namespace QuaveMex.App.Models;

/// <summary>
/// One action of a module: the script, in the module's own folder, that ModuleRunner starts for it.
/// Read from the manifest's "actions" list with the same camelCase keys as ModuleManifest.
/// </summary>
public sealed class ModuleAction
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>File name of the script, relative to the module's folder.</summary>
    [JsonPropertyName("script")]
    public string Script { get; set; } = string.Empty;

    /// <summary>Fixed arguments handed to the script after its path, in this order.</summary>
    [JsonPropertyName("arguments")]
    public List<string> Arguments { get; set; } = [];

    /// <summary>
    /// When true the runner hands the script a -ReportPath in the reports folder and returns it as
    /// the expected report; the script writes its text report there.
    /// </summary>
    [JsonPropertyName("writesReport")]
    public bool WritesReport { get; set; }
}
