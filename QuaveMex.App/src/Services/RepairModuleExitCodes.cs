namespace QuaveMex.App.Services;

/// <summary>
/// Exit codes of the repair module and how they are classified.
/// </summary>
static class RepairModuleExitCodes
{
    public const int Success = 0;

    // ERROR_SUCCESS_REBOOT_REQUIRED.
    public const int RebootRequired = 3010;

    // ERROR_SUCCESS_REBOOT_INITIATED.
    public const int RebootInitiated = 1641;

    // ERROR_ELEVATION_REQUIRED.
    public const int ElevationRequired = 740;

    public const int CompletedWithWarnings = 10;
    public const int CompletedWithErrors = 20;

    /// <summary>
    /// Reboot codes count as success; warning and error completions do not.
    /// </summary>
    public static bool IsBenign(int exitCode) =>
        exitCode is Success or RebootInitiated or RebootRequired;

    public static bool IsRebootRequired(int exitCode) =>
        exitCode is RebootInitiated or RebootRequired;
}
