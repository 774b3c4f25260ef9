/*
 * Init-only outcome of one program download: success, file path, method used, error and size.
 */
namespace QuaveMex.App.Services;

public sealed class ProgramDownloadResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? MethodUsed { get; init; }
    public string? ErrorMessage { get; init; }
    public long FileSizeBytes { get; init; }
}
