/*
 * Defines a staged operation for the UI. A profile carries a header, initial texts and an ordered
 * list of steps, and each step supplies texts for its pending, active, completed and skipped
 * states along with start and complete trigger strings.
 */
namespace QuaveMex.App.Models;

public sealed class StagedOperationStep
{
    public string StageId { get; init; } = string.Empty;

    public required string PendingText { get; init; }

    public required string ActiveText { get; init; }

    public required string CompletedText { get; init; }

    public string SkippedText { get; init; } = "Пропущено: не требуется";

    public string[] StartTriggers { get; init; } = [];

    public string[] CompleteTriggers { get; init; } = [];
}

public sealed class StagedOperationProfile
{
    public required string StagesHeader { get; init; }

    public required string InitialStageTitle { get; init; }

    public required string InitialStageDescription { get; init; }

    public required IReadOnlyList<StagedOperationStep> Steps { get; init; }
}
