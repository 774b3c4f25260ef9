/*
 * Describes cleanup runs as data: stages, categories that name their stage by id, and a spec that
 * bundles display keys, an icon path, an optional confirmation factory and an ordered list of
 * stages and categories. CleanupSpecs holds the shared stage instances and builds the basic spec,
 * whose category StageId values match the Id of stages in its own Stages list.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Views;

internal sealed record CleanupStageDef(string Id, string TitleKey, string WhatKey);

/// <summary>
/// StageId is a plain string that links a category to a stage; nothing here checks that a stage
/// with that id exists.
/// </summary>
internal sealed record CleanupCategoryDef(
    string Id,
    string StageId,
    string TitleKey,
    string WhatKey,
    bool Sensitive = false,
    int AgeDays = 0);

internal sealed record CleanupSpec
{
    public required string Mode { get; init; }
    public required string ActionId { get; init; }
    public required string TitleKey { get; init; }
    public required string ConfirmSubtitleKey { get; init; }
    public required string RunSubtitleKey { get; init; }
    public required string DoneSubtitleKey { get; init; }
    public required string IconAssetPath { get; init; }
    public required string FooterRunningKey { get; init; }
    public required IReadOnlyList<CleanupStageDef> Stages { get; init; }
    public required IReadOnlyList<CleanupCategoryDef> Categories { get; init; }
    /// <summary>
    /// Confirm is a factory rather than a value, so a fresh config is built each time it is
    /// invoked; it may stay null.
    /// </summary>
    public System.Func<OperationConfirmConfig>? Confirm { get; init; }
    public IReadOnlyList<(string NoteKey, string ValueKey)> BeforeNotes { get; init; } =
        System.Array.Empty<(string, string)>();

    /// <summary>
    /// Builds a new array on every access, in the order of Stages.
    /// </summary>
    public IReadOnlyList<string> StageIds => Stages.Select(s => s.Id).ToArray();
    public IReadOnlyList<string> CategoryIds => Categories.Select(c => c.Id).ToArray();

    /// <summary>
    /// Returns the first category whose Id matches exactly, so with duplicate ids the earlier one
    /// wins; returns null when none matches.
    /// </summary>
    public CleanupCategoryDef? Category(string id) => Categories.FirstOrDefault(c => c.Id == id);
}

internal static class CleanupSpecs
{
    internal static readonly CleanupStageDef Prep = new("prep", "Cl_St_prep_T", "Cl_St_prep_W");
    internal static readonly CleanupStageDef TempFiles = new("temp_files", "Cl_St_temp_files_T", "Cl_St_temp_files_W");
    internal static readonly CleanupStageDef RecycleCache = new("recycle_cache", "Cl_St_recycle_cache_T", "Cl_St_recycle_cache_W");
    internal static readonly CleanupStageDef Summary = new("summary", "Cl_St_summary_T", "Cl_St_summary_W");

    /// <summary>
    /// Returns a new array on each call, so every spec gets its own list; no category here belongs
    /// to the prep or summary stage.
    /// </summary>
    internal static CleanupCategoryDef[] SafeCategories() =>
    [
        new("user-temp", "temp_files", "Cl_Cat_user_temp_T", "Cl_Cat_user_temp_W", false, 7),
        new("win-temp", "temp_files", "Cl_Cat_win_temp_T", "Cl_Cat_win_temp_W", false, 7),
        new("recycle", "recycle_cache", "Cl_Cat_recycle_T", "Cl_Cat_recycle_W", true),
        new("thumbs", "recycle_cache", "Cl_Cat_thumbs_T", "Cl_Cat_thumbs_W"),
        new("crashdumps", "recycle_cache", "Cl_Cat_crashdumps_T", "Cl_Cat_crashdumps_W"),
    ];

    /// <summary>
    /// Builds a new spec on each call.
    /// </summary>
    public static CleanupSpec Basic() => new()
    {
        Mode = "safe",
        ActionId = "safe",
        TitleKey = "R12_Ui_317",
        ConfirmSubtitleKey = "Cl_Basic_Sub1",
        RunSubtitleKey = "Cl_Basic_Sub2",
        DoneSubtitleKey = "Cl_Basic_Sub3",
        IconAssetPath = "Repair/clean-system.png",
        FooterRunningKey = "Cl_Footer_Basic",
        Confirm = () => OperationConfirmPresets.CleanupSafe(false),
        Stages = [Prep, TempFiles, RecycleCache, Summary],
        Categories = SafeCategories(),
    };
}
