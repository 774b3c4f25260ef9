using System;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Bounded per-interface recovery handle for re-enable/reset actions: stable
/// identity of the adapter and the time it was captured. No WMI object,
/// command line, or driver blob is retained.
/// </summary>
public sealed record AdapterRollbackState(
    string InterfaceGuid,
    int InterfaceIndex,
    string Name,
    string Description,
    string MacAddress,
    DateTime CapturedUtc);
