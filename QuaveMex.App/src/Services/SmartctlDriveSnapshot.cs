using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Services;

/// <summary>
/// The drives one smartctl run diagnosed. A missing tool sets both flags; a failed scan, a timeout
/// or an unreadable drive answer sets only the partial flag.
/// </summary>
public sealed record SmartctlDriveSnapshot(
    IReadOnlyList<DriveDiagnosis> Drives,
    bool IsMissingExecutable,
    bool HasPartialAvailability)
{
    public DrivesSummary Summary => DrivesSummary.Build(Drives);

    /// <summary>
    /// A SMART problem on any drive outranks availability; without the tool, drives or any
    /// scorable drive SMART is unavailable, and a partial run or an unscorable drive makes it
    /// partial.
    /// </summary>
    public SmartLineKind SmartLine =>
        Drives.Any(d => d.HasSmartProblem) ? SmartLineKind.Problems
        : IsMissingExecutable || Drives.Count == 0 || Drives.All(d => !d.Scorable) ? SmartLineKind.Unavailable
        : HasPartialAvailability || Drives.Any(d => !d.Scorable) ? SmartLineKind.Partial
        : SmartLineKind.Ok;
}
