/*
 * Describes how a module run ended, for display: a kind, a description and an optional
 * recommendation. Three factory methods each fix the kind, and callers branch on the two derived
 * flags instead of reading the kind directly.
 */
namespace QuaveMex.App.Models;

public sealed class ModuleCompletionResult
{
    public ModuleCompletionKind Kind { get; init; }

    public string Description { get; init; } = "Операция завершена.";

    public string? Recommendation { get; init; }

    /// <summary>
    /// True only for plain success; a result that carries recommendations is not counted as calm.
    /// </summary>
    public bool IsCalmSuccess => Kind == ModuleCompletionKind.Success;

    public bool IsOverallOk => Kind is ModuleCompletionKind.Success or ModuleCompletionKind.WithRecommendations;

    public static ModuleCompletionResult Success(string description, string? recommendation = null) =>
        new() { Kind = ModuleCompletionKind.Success, Description = description, Recommendation = recommendation };

    public static ModuleCompletionResult Recommendations(string description, string? recommendation = null) =>
        new() { Kind = ModuleCompletionKind.WithRecommendations, Description = description, Recommendation = recommendation };

    public static ModuleCompletionResult Error(string description, string? recommendation = null) =>
        new() { Kind = ModuleCompletionKind.WithError, Description = description, Recommendation = recommendation };
}
