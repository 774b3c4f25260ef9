namespace QuaveMex.App.Services;

/// <summary>
/// Holds whether a newer version is known and tells the main window's update indicator when that
/// changes. The event may come from any thread.
/// </summary>
public static class UpdateNotifier
{
    private static volatile bool _isUpdateAvailable;

    public static bool IsUpdateAvailable => _isUpdateAvailable;

    public static event EventHandler? AvailabilityChanged;

    /// <summary>
    /// Takes the outcome of an update check: a newer version (available or required) turns the
    /// indicator on, up to date turns it off, and a check that failed or is not set up changes
    /// nothing.
    /// </summary>
    public static void Report(UpdateCheckStatus status)
    {
        bool available;
        switch (status)
        {
            case UpdateCheckStatus.UpdateAvailable:
            case UpdateCheckStatus.UpdateRequired:
                available = true;
                break;
            case UpdateCheckStatus.UpToDate:
                available = false;
                break;
            default:
                return;
        }

        if (available == _isUpdateAvailable)
            return;

        _isUpdateAvailable = available;
        AvailabilityChanged?.Invoke(null, EventArgs.Empty);
    }
}
