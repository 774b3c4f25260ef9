using System.Text;

namespace QuaveMex.App.Services.Network;

/// <summary>Runs one diagnosis and saves its text report in the logs folder.</summary>
public static class NetworkDiagnosticRunner
{
    /// <summary>
    /// The log path is null when the report could not be written; the report is returned either
    /// way.
    /// </summary>
    public static async Task<(NetworkDiagnosticReport Report, string? LogPath)> RunAsync(
        INetworkDiagnosticEngine engine, string logsDirectory, CancellationToken cancellationToken)
    {
        var report = await engine.DiagnoseAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(logsDirectory);
            var path = Path.Combine(logsDirectory, $"network_diagnostics_{report.StartedUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss}.log");
            await File.WriteAllTextAsync(path, NetworkReportFormatter.Format(report), new UTF8Encoding(true), cancellationToken);
            return (report, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (report, null);
        }
    }
}
