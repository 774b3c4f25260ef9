/*
 * Holds one detected Office installation as an immutable value with record equality.
 */
namespace QuaveMex.App.Services.OfficeCleanup;

/// <summary>
/// Registration, Msi, Diagnostic, IsSupportComponent and Language can be left out, and then default
/// to null, empty strings and false.
/// </summary>
public sealed record OfficeInstallation(
    string Id,
    string DisplayName,
    string Version,
    OfficeInstallationType InstallationType,
    string Architecture,
    string ProductId,
    string Source,
    string InstallLocation,
    string UninstallString,
    string ProductKind,
    OfficeHealth Health,
    bool CanRemove,
    OfficeRegistryEntry? Registration = null,
    OfficeMsiEntry? Msi = null,
    string Diagnostic = "",
    bool IsSupportComponent = false,
    string Language = "");
