/*
 * Records one run of a module action: which module and action, its exit code, timing, log location
 * and any collected signals. Success depends on the exit code alone, which must be zero.
 */
namespace QuaveMex.App.Models;

public sealed class ModuleRunResult
{
    public string ModuleId { get; init; } = string.Empty;

    public string ActionId { get; init; } = string.Empty;

    public int ExitCode { get; init; }

    public bool IsSuccess => ExitCode == 0;

    public string TechnicalLogPath { get; init; } = string.Empty;

    public TimeSpan Duration { get; init; }

    public string? ExpectedReportPath { get; init; }

    public IReadOnlyList<string> ResultSignals { get; init; } = [];
}
