namespace QuaveMex.App.Services.NetworkRepair;

using QuaveMex.App.Services.Network;

/// <summary>
/// Run state and start mode of a Windows service, captured together.
/// </summary>
public sealed record ServiceStateInfo(ServiceRunState Status, ServiceStartMode StartMode);
