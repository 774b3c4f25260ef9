using QuaveMex.App.Localization;
using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

/// <summary>
/// The completion kind of a staged module run, decided by its exit code as RepairModuleExitCodes
/// classifies it. The stage and signal arguments are what the run's output showed; the rules here
/// need only the exit code, which every module's script sets.
/// </summary>
internal static class ModuleCompletionEvaluator
{
    public static ModuleCompletionResult Evaluate(
        string moduleId,
        string actionId,
        int exitCode,
        IReadOnlyCollection<string> doneStageIds,
        int completedUpTo,
        IReadOnlyList<string> outcomeSignals)
    {
        if (exitCode == RepairModuleExitCodes.ElevationRequired)
        {
            return ModuleCompletionResult.Error(L("Msg_Module_Requires_Admin"), L("Msg_Module_Rec_Run_As_Admin"));
        }

        if (RepairModuleExitCodes.IsRebootRequired(exitCode))
        {
            return ModuleCompletionResult.Recommendations(L("Msg_Module_Done_Ok"), L("Msg_Module_Rec_Reboot"));
        }

        if (exitCode == RepairModuleExitCodes.CompletedWithWarnings)
        {
            return ModuleCompletionResult.Recommendations(L("Msg_Module_Done_Attention"), L("Msg_Module_Rec_Open_Report"));
        }

        return RepairModuleExitCodes.IsBenign(exitCode)
            ? ModuleCompletionResult.Success(L("Msg_Module_Done_Ok"))
            : ModuleCompletionResult.Error(L("Msg_Module_Done_Failed"), L("Msg_Module_Rec_Open_Log"));
    }

    private static string L(string key) => LocalizationService.Get(key);
}
