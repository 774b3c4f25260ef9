/*
 * Interfaces for the office cleanup engine and the services it is built from. The engine analyzes
 * installations, executes a cleanup plan, returns a fresh OfficeAnalysis from VerifyAsync, and
 * runs either interactive recovery or a diagnostic recovery whose plan it builds from an earlier
 * analysis; its long operations take optional progress and cancellation. Supporting interfaces
 * capture the environment and check paths, obtain and validate external tools, run child
 * processes, read and conditionally delete registrations with backups, and execute individual
 * removal or scrub steps.
 */
namespace QuaveMex.App.Services.OfficeCleanup;

/// <summary>
/// Disposable child-process wrapper: Start reports whether launch succeeded, and standard output
/// and error are read through separate tasks, so both can be awaited alongside WaitForExitAsync.
/// </summary>
internal interface IOfficeChildProcess : IDisposable
{
    bool Start();
    int ExitCode { get; }
    bool HasExited { get; }
    Task<string> ReadOutputAsync();
    Task<string> ReadErrorAsync();
    Task WaitForExitAsync(CancellationToken token);
    void Kill();
}

public interface IOfficeCleanupEngine
{
    string LogPath { get; }

    Task<OfficeAnalysis> AnalyzeAsync(
        IProgress<OfficeCleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<OfficeCleanupResult> ExecuteAsync(
        OfficeCleanupPlan plan,
        IProgress<OfficeCleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<OfficeAnalysis> VerifyAsync(CancellationToken cancellationToken = default);

    Task<OfficeCleanupResult> RecoverAsync(
        OfficeRecoveryPlan plan,
        IOfficeRecoveryInteraction interaction,
        IProgress<OfficeCleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous; builds the plan object that DiagnoseRecoveryAsync takes as its first argument.
    /// </summary>
    OfficeDiagnosticRecoveryPlan CreateDiagnosticRecoveryPlan(OfficeAnalysis analysis);

    Task<OfficeDiagnosticRecoveryResult> DiagnoseRecoveryAsync(
        OfficeDiagnosticRecoveryPlan plan,
        IOfficeDiagnosticRecoveryInteraction interaction,
        IProgress<OfficeCleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// ConfirmAsync asks for approval of the whole plan and GuideAsync presents one step with its
/// instructions; both answer with a bool and accept a cancellation token.
/// </summary>
public interface IOfficeDiagnosticRecoveryInteraction
{
    Task<bool> ConfirmAsync(OfficeDiagnosticRecoveryPlan plan, CancellationToken token);
    Task<bool> GuideAsync(OfficeRecoveryStep step, string instructions, CancellationToken token);
}

public interface IOfficeEnvironment
{
    Task<OfficeSnapshot> CaptureAsync(CancellationToken cancellationToken);
    bool PathExists(string path);
    bool IsApprovedOfficePath(string path);
}

public interface IOfficeToolProvider
{
    /// <summary>
    /// forceDownload defaults to false, so a forced download happens only when a caller passes
    /// true.
    /// </summary>
    Task<OfficeTool> GetOdtAsync(string workspace, CancellationToken token, bool forceDownload = false);
    Task ValidateOdtAsync(string path, CancellationToken token);
}

public interface IOfficeGetHelpProvider
{
    Task<string> PrepareAsync(string workspace, CancellationToken token);
    Task ValidateAsync(string executable, CancellationToken token);
}

public interface IOfficeProcessRunner
{
    Task<OfficeProcessResult> RunAsync(
        OfficeProcessRequest request,
        CancellationToken token,
        IProgress<OfficeCleanupProgress>? progress = null);
}

/// <summary>
/// Works as a pair: Read captures an OfficeRegistryImage, which DeleteIfUnchanged then receives, so
/// each delete needs a prior Read; the outcome comes back as a bool.
/// </summary>
public interface IOfficeRegistrationAccess
{
    OfficeRegistryImage Read(OfficeRegistryEntry registration);
    bool DeleteIfUnchanged(OfficeRegistryImage image);
}

public interface IOfficeOrphanCleanup
{
    Task<OfficeStepResult> RemoveAsync(OfficeRegistryEntry registration, CancellationToken token);
}

/// <summary>
/// Save stores an image and returns a manifest path; Validate later checks that manifest against
/// the expected image.
/// </summary>
public interface IOfficeRecoveryBackup
{
    string Save(OfficeRegistryImage image);
    bool Validate(string manifestPath, OfficeRegistryImage expected);
}

public interface IOfficeRecoveryExecutor
{
    /// <summary>
    /// Unlike the engine methods, progress here is non-nullable and the token has no default, so
    /// callers must supply both.
    /// </summary>
    Task<OfficeStepResult> ScrubAsync(
        string version,
        IProgress<OfficeCleanupProgress> progress,
        CancellationToken token);
}

public interface IOfficeRemovalExecutor
{
    Task<OfficeStepResult> ExecuteAsync(
        OfficeRemovalStep step,
        IProgress<OfficeCleanupProgress> progress,
        CancellationToken cancellationToken);
}
