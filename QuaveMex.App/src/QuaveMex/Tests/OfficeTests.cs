/*
 * Runs the Office cleanup engine end to end over an in-memory machine (FakeOffice) and a process
 * runner (FakeHost) that records each request and answers by its label. Each test fills the
 * Click-to-Run and MSI lists and calls AnalyzeAsync. It turns the analysis into a complete-removal
 * plan with OfficeCleanupPlanner, passes the plan to ExecuteAsync, then checks the outcome kinds,
 * the recorded runs and the verification snapshot. FakeHost and RepairingUser change the same
 * lists FakeOffice captures from, so every later capture sees what earlier steps removed or
 * repaired.
 */
using System.Reflection;
using System.Reflection.Emit;
using QuaveMex.App.Services.OfficeCleanup;
using QuaveMex.App.Views;

namespace QuaveMex.Tests;

public sealed class OfficeTests : IDisposable
{
    /// <summary>
    /// Install location of the Click-to-Run entry and the prefix IsApprovedOfficePath accepts,
    /// compared case-insensitively; the MSI entries sit under it with a trailing backslash.
    /// </summary>
    const string C2rRoot = @"C:\Program Files\Microsoft Office";
    static OfficeC2rEntry ClickToRun() => new("HKLM/Registry64/Office/ClickToRun/Configuration", "O365ProPlusRetail", "16.0.17928.20156", "x64", C2rRoot);
    /// <summary>
    /// cacheMissing is the flag FakeHost checks to answer an uninstall with 1612, and the one
    /// RepairingUser clears when it guides the repair.
    /// </summary>
    static OfficeMsiEntry Msi(string code, string name, bool cacheMissing = false) =>
        new(code, name, "Microsoft Corporation", "16.0.4266.1001", C2rRoot + @"\", true, "Machine", cacheMissing);
    /// <summary>
    /// Matched against Arguments[1] of the MSI uninstall request in FakeHost and against ProductId
    /// in RepairingUser, so both must carry the same product code text.
    /// </summary>
    const string ProPlus = "{90160000-0011-0000-0000-0000000FF1CE}";

    readonly string _dir = Directory.CreateTempSubdirectory("office-tests").FullName;
    readonly FakeOffice _office = new();
    readonly FakeHost _host;
    readonly OfficeCleanupEngine _engine;

    public OfficeTests()
    {
        // Set here rather than beside the field because a field initializer cannot read another
        // instance field such as _office.
        _host = new FakeHost(_office);
        // Joined as MainWindow.InitializeOfficeCleanup joins them; the host and machine are the test's.
        var logger = new OfficeCleanupLogger(Path.Combine(_dir, "logs"));
        var tools = new OfficeToolProvider(_host, logger, LocalOdt());
        var orphans = new OfficeOrphanCleanup(_office, logger, Path.Combine(_dir, "Recovery"));
        _engine = new OfficeCleanupEngine(
            new OfficeInstallationDetector(_office),
            new OfficeRemovalExecutor(_host, tools, orphans, logger, () => Directory.CreateTempSubdirectory("odt").FullName),
            logger,
            new OfficeGetHelpRecovery(_host, new OfficeGetHelpProvider(tools, logger), logger));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A managed file whose version information names the Office Deployment Tool, read through
    /// FileVersionInfo as the tool provider reads the bundled setup.exe.
    /// </summary>
    string LocalOdt()
    {
        // Builds an assembly in memory with no types; only its assembly-level title, product and
        // file-version attributes matter, and Save writes them as the metadata of setup.exe.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("setup"), typeof(object).Assembly);
        foreach (var (type, text) in new[] { (typeof(AssemblyTitleAttribute), "Office Deployment Tool"), (typeof(AssemblyProductAttribute), "Microsoft Office"), (typeof(AssemblyFileVersionAttribute), "16.0.18129.20030") })
            builder.SetCustomAttribute(new CustomAttributeBuilder(type.GetConstructor([typeof(string)])!, [text]));
        builder.DefineDynamicModule("setup");
        var path = Path.Combine(_dir, "setup.exe");
        builder.Save(path);
        return path;
    }

    [Fact]
    public async Task RemovesClickToRunAndRecoversBrokenMsiRegistration()
    {
        // Trace: analysis lists Click-to-Run first and MSI second; ODT removes the first, msiexec
        // fails the second with 1612, so the run ends Partial with a recovery plan.
        _office.C2r.Add(ClickToRun());
        _office.Msi.Add(Msi(ProPlus, "Microsoft Office Professional Plus 2016", cacheMissing: true));

        var analysis = await _engine.AnalyzeAsync();
        Assert.True(analysis.IsComplete);
        Assert.Equal([OfficeHealth.Registered, OfficeHealth.Broken], analysis.Installations.Select(p => p.Health));
        Assert.Equal(2, OfficeRemovalConfirmModel.Build(analysis).Count);

        var result = await _engine.ExecuteAsync(OfficeCleanupPlanner.CompleteRemoval(analysis));

        // OdtConfig is the text FakeHost read from the config file named in the ODT request's
        // second argument.
        Assert.Contains("<Remove All=\"TRUE\" />", _host.OdtConfig);
        Assert.Equal(OfficeFinishKind.Partial, result.Kind);
        Assert.Equal(OfficeOverallOutcome.Partial, result.Overall);
        Assert.Equal([OfficeEntityOutcome.Removed, OfficeEntityOutcome.Failed], result.Entities!.Select(e => e.Outcome));
        // The cached package is missing, so the offer is the guided MSI repair and a Get Help scrub of 2016.
        Assert.Contains(result.Recovery!.Steps, s => s.Method == OfficeRecoveryMethod.GuidedMsiRecovery && s.Product.ProductId == ProPlus);
        Assert.Contains(result.Recovery.Steps, s => s.Method == OfficeRecoveryMethod.GetHelpScrub && s.Version == "2016");

        // RepairingUser confirms the plan, declines the scrub and clears CacheMissing when guided,
        // so a later uninstall finds the package and removes the product.
        var recovered = await _engine.RecoverAsync(result.Recovery, new RepairingUser(_office));

        Assert.Equal(OfficeFinishKind.Success, recovered.Kind);
        Assert.Empty(recovered.Verification.Installations);
        // One failing uninstall came from ExecuteAsync, so RecoverAsync made two more requests.
        Assert.Equal(3, _host.Runs.Count(r => r.Label == "MSI Office uninstall"));
    }

    [Fact]
    public async Task KeepsSupportComponentsOutOfCompleteRemoval()
    {
        _office.C2r.Add(ClickToRun());
        // The analysis treats this product as a support component: the model lists it under
        // Preserved and counts only the Click-to-Run product, and ExecuteAsync leaves it
        // installed.
        _office.Msi.Add(Msi("{90160000-00D1-0409-0000-0000000FF1CE}", "Microsoft Access database engine 2016 (English)"));
        var analysis = await _engine.AnalyzeAsync();
        var model = OfficeRemovalConfirmModel.Build(analysis);
        Assert.Equal(["Microsoft Access database engine 2016 (English)"], model.Preserved);
        Assert.Equal(1, model.Count);

        var result = await _engine.ExecuteAsync(OfficeCleanupPlanner.CompleteRemoval(analysis));

        Assert.Equal(OfficeFinishKind.Success, result.Kind);
        Assert.True(result.OfficeRemoved);
        Assert.DoesNotContain(_host.Runs, r => r.Label == "MSI Office uninstall");
        Assert.True(Assert.Single(result.Verification.Installations).IsSupportComponent);
    }

    [Fact]
    public async Task CancelDuringClickToRunRemovalStopsBeforeTheMsiStep()
    {
        using var cancel = new CancellationTokenSource();
        _office.C2r.Add(ClickToRun());
        _office.Msi.Add(Msi(ProPlus, "Microsoft Office Professional Plus 2016"));
        // DuringOdt fires inside the ODT run after the Click-to-Run list is cleared, so ODT still
        // reports success and the cancellation is seen before the MSI step.
        _host.DuringOdt = cancel.Cancel;

        var result = await _engine.ExecuteAsync(OfficeCleanupPlanner.CompleteRemoval(await _engine.AnalyzeAsync()), null, cancel.Token);

        Assert.Equal(OfficeFinishKind.Cancelled, result.Kind);
        Assert.Null(result.Recovery);
        Assert.DoesNotContain(_host.Runs, r => r.Label == "MSI Office uninstall");
        Assert.Equal(OfficeInstallationType.MSI, Assert.Single(result.Verification.Installations).InstallationType);
    }

    [Fact]
    public async Task MsiRestartCodeEndsAsSuccessWithRestartRequired()
    {
        _office.Msi.Add(Msi(ProPlus, "Microsoft Office Professional Plus 2016"));
        // 3010 is the msiexec exit code for success with a restart pending; FakeHost still removes
        // the product before returning it.
        _host.MsiExit = 3010;

        var result = await _engine.ExecuteAsync(OfficeCleanupPlanner.CompleteRemoval(await _engine.AnalyzeAsync()));

        Assert.Equal(OfficeFinishKind.SuccessRestartRequired, result.Kind);
        Assert.True(result.RestartRequired);
        Assert.Equal(InstallationReadinessStatus.RestartRequired, result.Readiness!.Status);
    }

    [Fact]
    public async Task NothingFoundIsReadyAndHasNothingToRemove()
    {
        var analysis = await _engine.AnalyzeAsync();

        Assert.True(analysis.IsComplete);
        Assert.Empty(analysis.Installations);
        Assert.Equal(InstallationReadinessStatus.NoDetectedBlockers, InstallationReadinessResult.Evaluate(analysis).Status);
        // With no installations, CompleteRemoval throws instead of returning a plan.
        Assert.Throws<ArgumentException>(() => OfficeCleanupPlanner.CompleteRemoval(analysis));
    }

    sealed class FakeOffice : IOfficeEnvironment
    {
        public List<OfficeC2rEntry> C2r { get; } = [];
        public List<OfficeMsiEntry> Msi { get; } = [];
        /// <summary>
        /// ToArray copies the lists, so a snapshot does not change when FakeHost later removes
        /// entries; every other part of the snapshot is empty.
        /// </summary>
        public Task<OfficeSnapshot> CaptureAsync(CancellationToken token) =>
            Task.FromResult(new OfficeSnapshot([], C2r.ToArray(), Msi.ToArray(), [], [], [], []));
        public bool PathExists(string path) => C2r.Any(c => c.InstallLocation == path);
        public bool IsApprovedOfficePath(string path) => path.StartsWith(C2rRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Answers as Windows would: a Microsoft signature, ODT removing Click-to-Run, msiexec failing
    /// with 1612 while the cached package is missing.
    /// </summary>
    sealed class FakeHost(FakeOffice office) : IOfficeProcessRunner
    {
        public List<OfficeProcessRequest> Runs { get; } = [];
        public string OdtConfig { get; private set; } = "";
        public int MsiExit { get; set; }
        public Action? DuringOdt { get; set; }

        public Task<OfficeProcessResult> RunAsync(OfficeProcessRequest request, CancellationToken token, IProgress<OfficeCleanupProgress>? progress = null)
        {
            Runs.Add(request);
            int exit = 1; string output = "";
            switch (request.Label)
            {
                case "Authenticode verification": exit = 0; output = "VERIFIED_MICROSOFT"; break;
                case "ODT Office removal":
                    // The config path is the second argument. C2r is cleared before DuringOdt
                    // runs, so a cancel raised there leaves Click-to-Run already removed.
                    OdtConfig = File.ReadAllText(request.Arguments[1]); office.C2r.Clear(); DuringOdt?.Invoke(); exit = 0; break;
                case "MSI Office uninstall":
                    // Single throws unless exactly one MSI entry has the requested product code.
                    var product = office.Msi.Single(m => m.ProductCode == request.Arguments[1]);
                    if (product.CacheMissing) { exit = 1612; break; }
                    // Only here is a product removed; MsiExit defaults to 0, and the restart test
                    // sets 3010.
                    office.Msi.Remove(product); exit = MsiExit; break;
            }
            return Task.FromResult(new OfficeProcessResult(exit, output, "", false));
        }
    }

    /// <summary>
    /// Confirms the recovery and, when guided, repairs the product so its cached package is back.
    /// </summary>
    sealed class RepairingUser(FakeOffice office) : IOfficeRecoveryInteraction
    {
        public Task<bool> ConfirmAsync(OfficeRecoveryPlan plan, CancellationToken token) => Task.FromResult(true);
        /// <summary>
        /// Every scrub prompt is declined.
        /// </summary>
        public Task<bool> ConfirmScrubAsync(OfficeScrubScope scope, CancellationToken token) => Task.FromResult(false);
        public Task<bool> GuideMsiAsync(OfficeInstallation product, string instructions, CancellationToken token)
        {
            // FindIndex returns -1 for an unknown product and the indexer then throws; the
            // with-expression replaces the entry with a copy whose CacheMissing is false.
            var index = office.Msi.FindIndex(m => m.ProductCode == product.ProductId);
            office.Msi[index] = office.Msi[index] with { CacheMissing = false };
            return Task.FromResult(true);
        }
    }
}
