using System.Text.Json;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

/// <summary>
/// The modules shipped beside the app: one folder per module under Modules, named by the module id,
/// holding manifest.json and the action scripts. Manifests are read from disk on every call, so a
/// lookup always sees the files as they are.
/// </summary>
public sealed class ModuleCatalog
{
    public const string ManifestFileName = "manifest.json";

    public ModuleCatalog(AppPaths paths)
    {
        Paths = paths;
        ModulesDir = Path.Combine(paths.BaseDir, "Modules");
    }

    public AppPaths Paths { get; }

    public string ModulesDir { get; }

    public string GetModuleDirectory(string moduleId) => Path.Combine(ModulesDir, moduleId);

    /// <summary>Every module folder that holds a manifest, in folder-name order.</summary>
    public IReadOnlyList<ModuleManifest> LoadAll()
    {
        if (!Directory.Exists(ModulesDir))
        {
            return [];
        }

        return Directory.GetDirectories(ModulesDir)
            .Where(dir => File.Exists(Path.Combine(dir, ManifestFileName)))
            .OrderBy(dir => dir, StringComparer.OrdinalIgnoreCase)
            .Select(dir => ReadManifest(Path.Combine(dir, ManifestFileName)))
            .ToList();
    }

    public ModuleManifest GetModule(string moduleId)
    {
        var path = Path.Combine(GetModuleDirectory(moduleId), ManifestFileName);
        if (string.IsNullOrWhiteSpace(moduleId) || !File.Exists(path))
        {
            throw new InvalidOperationException(LocalizationService.Format("Msg_Module_Not_Found", moduleId));
        }

        return ReadManifest(path);
    }

    public (ModuleManifest Manifest, ModuleAction Action) GetAction(string moduleId, string actionId)
    {
        var manifest = GetModule(moduleId);
        var action = manifest.Actions.FirstOrDefault(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(LocalizationService.Format("Msg_Module_Action_Not_Found", moduleId, actionId));
        return (manifest, action);
    }

    public string GetScriptPath(string moduleId, ModuleAction action) =>
        Path.Combine(GetModuleDirectory(moduleId), action.Script);

    public static ModuleManifest ParseManifest(string json) =>
        JsonSerializer.Deserialize<ModuleManifest>(json) ?? throw new InvalidDataException("Empty module manifest.");

    private static ModuleManifest ReadManifest(string path) => ParseManifest(File.ReadAllText(path));
}
