/*
 * Immutable records hold one Office installation each, as read from the uninstall registry,
 * Click-to-Run data or Windows Installer products. Being records, they compare by value.
 */
namespace QuaveMex.App.Services.OfficeCleanup;
public sealed record OfficeRegistryEntry(string Hive,string View,string Key,string DisplayName,string Publisher,string Version,string UninstallString,string InstallLocation,bool WindowsInstaller);
public sealed record OfficeC2rEntry(string Source,string Products,string Version,string Architecture,string InstallLocation,string Diagnostic="");
/// <summary>
/// The package and diagnostic fields default to empty strings, so callers can leave them out.
/// </summary>
public sealed record OfficeMsiEntry(string ProductCode,string Name,string Publisher,string Version,string InstallLocation,bool CurrentContext,string Context,bool CacheMissing,string LocalPackage="",string PackageCode="",string Diagnostic="");
