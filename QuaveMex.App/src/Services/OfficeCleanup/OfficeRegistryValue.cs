/*
 * Holds one registry value as name, kind and value strings.
 */
namespace QuaveMex.App.Services.OfficeCleanup;

public sealed record OfficeRegistryValue(string Name, string Kind, string Value);
