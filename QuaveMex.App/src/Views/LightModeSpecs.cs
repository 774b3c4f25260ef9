using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Views;

/// <summary>A Lightening stage: machine-readable id for receipts, plus its display key pair.</summary>
internal sealed record LightStageDef(string Id, string TitleKey, string WhatKey);

/// <summary>Per-mode presets for <see cref="LighteningRunWindow"/>.</summary>
internal sealed record LightModeSpec
{
    /// <summary>
    /// Holds the same text as ActionId in both presets, but the two are kept as separate fields.
    /// </summary>
    public required string Mode { get; init; }           // LighteningRunWindow.Mode: basic|restore
    public required string ActionId { get; init; }       // LighteningActionExecutor.ActionId
    public required string TitleKey { get; init; }
    public required string ConfirmSubtitleKey { get; init; }
    public required string RunSubtitleKey { get; init; }
    public required string DoneSubtitleKey { get; init; }
    public required string IconAssetPath { get; init; }
    public required string StartButtonKey { get; init; }
    public required string FooterRunningKey { get; init; }
    /// <summary>
    /// Order here is the order the stages are displayed in. Ids may repeat across modes ("startup"
    /// appears in both), so an id is only unique within one mode.
    /// </summary>
    public required IReadOnlyList<LightStageDef> Stages { get; init; }

    /// <summary>
    /// Null means there is no confirmation preset; both shown modes set one.
    /// </summary>
    public System.Func<OperationConfirmConfig>? Confirm { get; init; }
    /// <summary>
    /// Defaults to an empty array, never null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<(string Title, string Body)> BeforeNotes { get; init; } =
        System.Array.Empty<(string Title, string Body)>();
    /// <summary>
    /// Null when the mode has no irreversibility warning; only restore sets it.
    /// </summary>
    public string? IrreversibleKey { get; init; }

    /// <summary>True only for the restore mode.</summary>
    public bool IsRestore { get; init; }

    /// <summary>Whether the footer suggests restarting the computer. Kept as its own flag,
    /// distinct from IsRestore.</summary>
    public bool RecommendRestart { get; init; }

    /// <summary>Whether the mode offers compare-with-last-time.</summary>
    public bool OffersCompare { get; init; }

    /// <summary>Optional pre-confirm step that lets the user choose an action; null when the
    /// mode has no such dialog.</summary>
    public System.Func<System.Windows.Window, string>? ChooseAction { get; init; }

    /// <summary>Optional lookup of the stage ids that were skipped for a given choice.</summary>
    public System.Func<string, System.Collections.Generic.IReadOnlyCollection<string>>? SkippedStagesFor { get; init; }

    /// <summary>
    /// Computed on every read with a fresh array, in the same order as Stages; a caller that needs
    /// a stable copy should keep the result.
    /// </summary>
    public IReadOnlyList<string> StageIds => Stages.Select(s => s.Id).ToArray();
}

internal static class LightModeSpecs
{
    /// <summary>
    /// Each call builds a new spec, and Confirm is a factory, so every run gets its own
    /// confirmation config.
    /// </summary>
    public static LightModeSpec Basic() => new()
    {
        Mode = "basic",
        ActionId = "basic",
        TitleKey = "R12_Ui_327",
        ConfirmSubtitleKey = "Lm_Basic_Sub1",
        RunSubtitleKey = "Lm_Basic_Sub2",
        DoneSubtitleKey = "Lm_Basic_Sub3",
        IconAssetPath = "Lightening/light-basic.clean.png",
        StartButtonKey = "Lm_Basic_Start",
        FooterRunningKey = "Lm_Footer_Basic",
        OffersCompare = true,
        RecommendRestart = false,
        Confirm = () => OperationConfirmPresets.LightBasic(),
        Stages =
        [
            new LightStageDef("snapshot", "Lm_St_snapshot_T", "Lm_St_snapshot_W"),
            new LightStageDef("policies", "Lm_St_policies_T", "Lm_St_policies_W_basic"),
            new LightStageDef("startup", "Lm_St_startup_T", "Lm_St_startup_W_basic"),
        ],
    };

    /// <summary>
    /// The restore preset alone sets IsRestore, IrreversibleKey and BeforeNotes, and it leaves
    /// RecommendRestart and OffersCompare false.
    /// </summary>
    public static LightModeSpec Restore() => new()
    {
        Mode = "restore",
        ActionId = "restore",
        TitleKey = "R12_Ui_185",
        ConfirmSubtitleKey = "Lm_Restore_Sub1",
        RunSubtitleKey = "Lm_Restore_Sub2",
        DoneSubtitleKey = "Lm_Restore_Sub3",
        IconAssetPath = "Lightening/light-result.clean.png",
        StartButtonKey = "Lm_Restore_Start",
        FooterRunningKey = "Lm_Footer_Restore",
        IsRestore = true,
        IrreversibleKey = "Lm_Restore_Irreversible",
        Confirm = () => OperationConfirmPresets.LightRestore(),
        BeforeNotes = [("Lm_Restore_Limits_T", "Lm_Restore_Limits_X")],
        Stages =
        [
            new LightStageDef("guard", "Lm_St_guard_T", "Lm_St_guard_W"),
            new LightStageDef("registry", "Lm_St_registry_T", "Lm_St_registry_W"),
            new LightStageDef("services", "Lm_St_services_T", "Lm_St_services_W"),
            new LightStageDef("tasks", "Lm_St_tasks_T", "Lm_St_tasks_W"),
            new LightStageDef("startup", "Lm_St_rstartup_T", "Lm_St_rstartup_W"),
        ],
    };
}
