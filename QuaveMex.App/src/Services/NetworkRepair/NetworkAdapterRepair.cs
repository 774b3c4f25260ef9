/*
 * Types for adapter-level repair: the scope of approval, the result of matching a live interface
 * against a recorded target, a reader of current adapter configuration, and enable and disable
 * primitives.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

public enum StandardApproval
{
    UserConfirmedAll,
    AutomaticOnly
}

/// <summary>
/// Match is the only value that confirms the target; every other value names a differing attribute,
/// a missing or ambiguous interface, or DHCP being off.
/// </summary>
public enum IdentityCheckResult
{
    Match,
    NotFound,
    Ambiguous,
    GuidMismatch,
    IndexMismatch,
    MacMismatch,
    DescriptionMismatch,
    DhcpNotEnabled
}

public interface ILiveInterfaceReader
{
    IReadOnlyList<AdapterConfigView> Read();
}

/// <summary>Специализированные операции с адаптером; все адреса передаются типизированно.</summary>
public interface INetworkAdapterPrimitives
{
    PrimitiveResult EnableAdapter(NetworkDhcpTarget target);
    PrimitiveResult DisableAdapterAgain(NetworkDhcpTarget target);
}
