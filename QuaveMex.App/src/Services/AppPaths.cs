namespace QuaveMex.App.Services;

/// <summary>
/// The app's folders, all under the folder the app runs from: its bundled tools and libraries
/// (Runtime), its logs and its reports. The logs and reports folders are created here, so writers
/// can append at once.
/// </summary>
public sealed class AppPaths
{
    public AppPaths()
    {
        BaseDir = AppContext.BaseDirectory;
        RuntimeDir = Path.Combine(BaseDir, "Runtime");
        LogsDir = Path.Combine(BaseDir, "logs");
        ReportsDir = Path.Combine(BaseDir, "reports");
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(ReportsDir);
    }

    public string BaseDir { get; }

    public string RuntimeDir { get; }

    public string LogsDir { get; }

    public string ReportsDir { get; }
}
