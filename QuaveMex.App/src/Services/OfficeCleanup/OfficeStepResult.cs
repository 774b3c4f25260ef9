/*
 * Holds one cleanup step's outcome: acceptance, restart need, timeout, tool version, exit code and
 * error category.
 */
namespace QuaveMex.App.Services.OfficeCleanup;

public sealed record OfficeStepResult(
    bool Accepted,
    bool RestartRequired = false,
    string Detail = "",
    bool TimedOut = false,
    bool CanRefreshOdt = false,
    string ToolVersion = "",
    int? ExitCode = null,
    string? ErrorCategory = null);
