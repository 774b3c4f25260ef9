/*
 * Declares the two application editions and identifiers for individual diagnostics, repair,
 * light-optimization and help features.
 */
namespace QuaveMex.App.Models;

public enum AppEdition
{
    Free,
    Pro
}

public enum AppFeatureId
{
    DiagnosticsCriticalErrors,
    DiagnosticsStartupBackground,
    DiagnosticsStressStandard,
    DiagnosticsStressMaximum,
    DiagnosticsTechnicalReport,
    RepairInternetDeep,
    RepairCleanExtended,
    RepairCleanPro,
    RepairQuickRestore,
    RepairSystemSafe,
    RepairSystemPro,
    LightOptimal,
    LightHardcore,
    LightStartup,
    HelpAskQuestion,
    HelpTelegramSupport
}
