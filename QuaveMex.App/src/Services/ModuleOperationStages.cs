using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Views;

namespace QuaveMex.App.Services;

/// <summary>
/// The stage lists of the module actions that RunModuleAsync shows in staged mode. Each step's
/// StageId is the id that the script's [LORVOLIO_STAGE] and [LORVOLIO_STEP_DONE] markers carry; the
/// last step is the "done" step, which no script reports. Texts are read when the profile is built,
/// in the current language.
/// </summary>
internal static class ModuleOperationStages
{
    private static readonly Dictionary<(string ModuleId, string ActionId), Func<StagedOperationProfile>> Profiles = new()
    {
        [("diagnostics", "services")] = DiagnosticsServices,
        [("light-windows", "basic")] = () => Light(LightModeSpecs.Basic()),
        [("light-windows", "restore")] = () => Light(LightModeSpecs.Restore()),
    };

    public static bool SupportsStagedMode(string moduleId) =>
        Profiles.Keys.Any(key => string.Equals(key.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase));

    public static StagedOperationProfile GetProfile(string moduleId, string actionId)
    {
        var key = Profiles.Keys.FirstOrDefault(k =>
            string.Equals(k.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(k.ActionId, actionId, StringComparison.OrdinalIgnoreCase));
        return key.ModuleId is null
            ? throw new KeyNotFoundException($"No stage profile for {moduleId}/{actionId}.")
            : Profiles[key]();
    }

    private static StagedOperationProfile DiagnosticsServices() => new()
    {
        StagesHeader = L("Ui_Stage_Svc_Header"),
        InitialStageTitle = L("Ui_Preparation"),
        InitialStageDescription = L("Ui_Stage_Svc_Initial_Desc"),
        Steps =
        [
            Step("prep", L("Ui_Preparation"), L("Ui_Stage_Svc_Prep_Active"), L("Ui_Stage_Svc_Prep_Done")),
            Step("services", L("Ui_Stage_Svc_Check_Pending"), L("Ui_Stage_Svc_Check_Active"), L("Ui_Stage_Svc_Check_Done")),
            Step("summary", L("Ui_Stage_Svc_Report_Pending"), L("Ui_Stage_Svc_Report_Active"), L("Ui_Stage_Svc_Report_Done")),
            Step("done", L("Ui_Done"), L("Ui_Stage_Svc_Finishing"), L("Ui_Done")),
        ]
    };

    /// <summary>The stages of the light page's operation window (LightModeSpecs), for a run shown in
    /// RunModuleAsync.</summary>
    private static StagedOperationProfile Light(LightModeSpec spec) => new()
    {
        StagesHeader = L("Op15_Run_Stages"),
        InitialStageTitle = L("Ui_Preparation"),
        InitialStageDescription = L(spec.IsRestore ? "Lm_Restore_RunNote" : "Lm_Run_Note"),
        Steps =
        [
            .. spec.Stages.Select(s => Step(s.Id, L(s.TitleKey), L(s.WhatKey), L(s.TitleKey))),
            Step("done", L("Ui_Done"), L("Ui_Done"), L("Ui_Done")),
        ]
    };

    private static StagedOperationStep Step(string id, string pending, string active, string completed) => new()
    {
        StageId = id,
        PendingText = pending,
        ActiveText = active,
        CompletedText = completed
    };

    private static string L(string key) => LocalizationService.Get(key);
}
