/*
 * Gathers uninstall, Click-to-Run, MSI and Store entries, plus markers, errors and running apps,
 * into one immutable snapshot of read-only lists.
 */
using System.Collections.Generic;

namespace QuaveMex.App.Services.OfficeCleanup;

/// <summary>
/// Describes one Store package; record equality compares all four fields.
/// </summary>
public sealed record OfficeStoreEntry(string PackageFullName, string Version, string Architecture, bool CurrentUser);

public sealed record OfficeSnapshot(
    IReadOnlyList<OfficeRegistryEntry> Uninstall,
    IReadOnlyList<OfficeC2rEntry> ClickToRun,
    IReadOnlyList<OfficeMsiEntry> Msi,
    IReadOnlyList<OfficeStoreEntry> Store,
    IReadOnlyList<string> Markers,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> RunningApps);
