/*
 * Enumerations for quick diagnostics: how a module completed, which screen the user can be sent
 * to, recommendation category and level, quick-restore stage status, and the stress-test run
 * lifecycle.
 */
namespace QuaveMex.App.Models;

public enum ModuleCompletionKind
{
    Success,
    WithRecommendations,
    WithError,
    Partial
}

public enum QuickDiagnosticsNavigationTarget
{
    PcState,
    StressTest,
    CriticalErrors,
    StartupBackground
}

public enum QuickDiagnosticsRecommendationKind
{
    Storage,
    Temperature,
    CriticalErrors,
    BackgroundStartup,
    Services
}

public enum QuickDiagnosticsRecommendationLevel
{
    Recommendation,
    Attention,
    Serious
}

public enum QuickRestoreStageStatus
{
    Pending,
    Running,
    Completed,
    CompletedWithRecommendations,
    Skipped,
    LaunchError,
    Error
}

public enum StressTestRunState
{
    Ready,
    Preparing,
    Running,
    Stopped,
    Completed
}
