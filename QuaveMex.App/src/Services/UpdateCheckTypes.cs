/*
 * Enumerations for update checks: the action offered to the user, whether the check was manual or
 * automatic, and its result status.
 */
namespace QuaveMex.App.Services;

public enum UpdateActionType
{
    None,
    OpenFreeDownload,
    OpenProUpdatePage,
    OpenWebsite
}

public enum UpdateCheckMode
{
    Manual,
    Automatic
}

public enum UpdateCheckStatus
{
    NotConfigured,
    UpToDate,
    UpdateAvailable,
    UpdateRequired,
    NetworkError,
    InvalidResponse,
    UnknownError
}
