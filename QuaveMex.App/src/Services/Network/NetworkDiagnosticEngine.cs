namespace QuaveMex.App.Services.Network;

/// <summary>
/// One read-only diagnostic run: capture the snapshot, choose the primary interface, probe, turn
/// the facts into findings and a verdict. An internal fault still yields a report, with EngineError
/// set and an Unknown verdict.
/// </summary>
public sealed class NetworkDiagnosticEngine : INetworkDiagnosticEngine
{
    private readonly INetworkSnapshotProvider _snapshots;
    private readonly INetworkProbe _probe;
    private readonly NetworkProbeOptions _options;

    public NetworkDiagnosticEngine(INetworkSnapshotProvider snapshots, INetworkProbe probe, NetworkProbeOptions? options = null)
    {
        _snapshots = snapshots;
        _probe = probe;
        _options = options ?? new NetworkProbeOptions();
    }

    public static NetworkDiagnosticEngine CreateDefault()
        => new(new WindowsNetworkSnapshotProvider(), new WindowsNetworkProbe());

    public async Task<NetworkDiagnosticReport> DiagnoseAsync(CancellationToken cancellationToken = default)
    {
        var started = DateTime.UtcNow;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var snapshot = new NetworkSnapshot();
        try
        {
            snapshot = await _snapshots.CaptureAsync(_options, cancellationToken);
            var selection = PrimaryEgressSelector.Select(snapshot);
            var probes = await _probe.RunAsync(snapshot, selection, _options, cancellationToken);
            var built = NetworkFindingsBuilder.Build(snapshot, selection, probes);
            var findings = ApplyRelevance(built.Findings);
            return new NetworkDiagnosticReport
            {
                StartedUtc = started,
                Duration = clock.Elapsed,
                Snapshot = snapshot,
                Probes = probes,
                IPv4 = built.IPv4,
                IPv6 = built.IPv6,
                Findings = findings,
                Internet = built.Internet,
                Health = NetworkFindingsBuilder.EvaluateHealth(findings, built.Internet,
                    probes.Any(p => p.WasRun), snapshot.Adapters.Count > 0)
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new NetworkDiagnosticReport
            {
                StartedUtc = started,
                Duration = clock.Elapsed,
                Snapshot = snapshot,
                Health = NetworkHealth.Unknown,
                Internet = InternetAvailability.Unknown,
                EngineError = ex.GetType().Name + ": " + ex.Message
            };
        }
    }

    /// <summary>
    /// The review step every finding passes before it is shown. An informational observation that
    /// asks nothing of anyone (no repair relevance, not a symptom, not the all-clear) stays
    /// technical: it is kept for the report but not offered to the user. Everything else is shown.
    /// </summary>
    public static IReadOnlyList<NetworkFinding> ApplyRelevance(IReadOnlyList<NetworkFinding> findings)
        => findings.Select(f => f with
        {
            TechnicalOnly = f.Severity == NetworkSeverity.Info && f.Relevance == RepairRelevance.None
                            && !f.IsSymptom && f.Code != "NET_OK"
        }).ToList();
}
