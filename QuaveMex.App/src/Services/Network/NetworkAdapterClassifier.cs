namespace QuaveMex.App.Services.Network;

/// <summary>
/// Physical / virtual / tunnel verdict of an adapter from what Windows reports about it: the IANA
/// interface type, the hardware and virtual flags, the PnP bus and the adapter's name. Every signal
/// that was used is listed; when the sources disagree or are missing, confidence drops.
/// </summary>
public static class NetworkAdapterClassifier
{
    private static readonly string[] TransitionWords = ["Teredo", "6to4", "ISATAP", "IP-HTTPS", "IPHTTPS"];

    private static readonly string[] VpnWords =
        ["VPN", "TAP-Windows", "Wintun", "WireGuard", "OpenVPN", "AnyConnect", "Fortinet", "GlobalProtect", "PANGP", "ZeroTier", "Tailscale", "NordLynx"];

    private static readonly string[] VirtualWords = ["Hyper-V", "VMware", "VirtualBox", "Virtual", "vEthernet", "Docker", "Npcap", "WSL"];

    /// <summary>IPv6 transition tunnels (Teredo, 6to4, ISATAP, IP-HTTPS) that Windows keeps on its own.</summary>
    public static bool IsTransitionTunnel(NetworkAdapterSnapshot adapter)
        => (adapter.InterfaceTypeCode == 131 || adapter.Kind == AdapterKind.Tunnel) && Mentions(adapter, TransitionWords);

    public static AdapterClassification Classify(NetworkAdapterSnapshot adapter)
    {
        var signals = new List<string>();
        var pnp = adapter.PnpDeviceId ?? string.Empty;
        var bus = pnp.Contains('\\') ? pnp[..pnp.IndexOf('\\')].ToUpperInvariant() : string.Empty;
        var physicalBus = bus is "PCI" or "USB";
        var softwareBus = bus is "ROOT" or "SWD";
        if (bus.Length > 0) signals.Add("bus:" + bus);
        if (adapter.HardwareInterface is { } hardware) signals.Add("hardware-interface:" + hardware.ToString().ToLowerInvariant());
        if (adapter.VirtualFlag == true) signals.Add("virtual-flag");

        var tunnelType = adapter.InterfaceTypeCode is 131 or 23;
        if (tunnelType) signals.Add("iftype:" + adapter.InterfaceTypeCode);
        var vpnName = Mentions(adapter, VpnWords);
        if (vpnName) signals.Add("vpn-name");
        var virtualName = Mentions(adapter, VirtualWords);
        if (virtualName) signals.Add("virtual-name");

        var isTunnel = tunnelType || vpnName;
        var isVirtual = adapter.VirtualFlag == true || adapter.HardwareInterface == false || softwareBus || virtualName;
        var physicalEvidence = adapter.HardwareInterface == true || physicalBus;

        NetworkConfidence confidence;
        if (physicalEvidence && (isVirtual || isTunnel)) confidence = NetworkConfidence.Low;
        else if (adapter.HardwareInterface is null && adapter.VirtualFlag is null && bus.Length == 0) confidence = NetworkConfidence.Low;
        else if (adapter.HardwareInterface is not null && (physicalBus || softwareBus)) confidence = NetworkConfidence.High;
        else confidence = NetworkConfidence.Medium;

        return new AdapterClassification
        {
            IsPhysical = physicalEvidence && !isVirtual && !isTunnel,
            IsVirtual = isVirtual,
            IsTunnelOrVpnCandidate = isTunnel,
            Confidence = confidence,
            Signals = signals
        };
    }

    private static bool Mentions(NetworkAdapterSnapshot adapter, string[] words)
        => words.Any(w => adapter.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                          || adapter.Description.Contains(w, StringComparison.OrdinalIgnoreCase));
}
