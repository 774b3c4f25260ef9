/*
 * Holds an Office tool's path, version and a flag marking it local.
 */
namespace QuaveMex.App.Services.OfficeCleanup;

public sealed record OfficeTool(string Path, string Version, bool IsLocal);
