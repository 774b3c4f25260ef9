/*
 * Interfaces for network diagnostics: a snapshot provider captures network state, a probe runs
 * connectivity checks against that snapshot and the selected primary interface, an engine produces
 * the report, and a clock supplies boot time.
 */
namespace QuaveMex.App.Services.Network;

public interface IBootClock
{
    DateTime GetBootTimeUtc();
}

public interface INetworkDiagnosticEngine
{
    Task<NetworkDiagnosticReport> DiagnoseAsync(CancellationToken cancellationToken = default);
}

public interface INetworkProbe
{
    Task<IReadOnlyList<ConnectivityProbeResult>> RunAsync(
        NetworkSnapshot snapshot,
        PrimaryInterfaceSelection selection,
        NetworkProbeOptions options,
        CancellationToken cancellationToken);
}

public interface INetworkSnapshotProvider
{
    Task<NetworkSnapshot> CaptureAsync(NetworkProbeOptions options, CancellationToken cancellationToken);
}
