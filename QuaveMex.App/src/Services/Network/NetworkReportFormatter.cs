/*
 * Turns a finished NetworkDiagnosticReport into a plain-text report. The report has fixed sections
 * in order: header, adapters, egress per family, default routes and lookups, DNS policy, proxy,
 * services, NCSI, probes, findings, and a closing verdict. Global values come from the report, and
 * per-component data comes from its Snapshot. Proxy and probe values pass through NetworkSanitizer
 * before they are written. Three small helpers keep the text uniform: Flag prints "n/a" for
 * unknown booleans, Join prints "none" for empty lists, and AppendFamily writes one line per
 * address family.
 */
using System.Globalization;
using System.Text;

namespace QuaveMex.App.Services.Network;

public static class NetworkReportFormatter
{
    public static string Format(NetworkDiagnosticReport report)
    {
        var text = new StringBuilder();
        // Invariant culture keeps dates and numbers the same on every machine, so "1.5 s" never
        // becomes "1,5 s".
        var culture = CultureInfo.InvariantCulture;
        var s = report.Snapshot;
        text.AppendLine("LorvoLio Center network diagnostics (read-only)");
        text.AppendLine("Started (UTC): " + report.StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", culture));
        // The "0.0" format keeps one decimal, so 12.06 seconds prints as "12.1 s".
        text.AppendLine("Duration: " + report.Duration.TotalSeconds.ToString("0.0", culture) + " s");
        text.AppendLine($"Verdict: {report.Health}; Internet: {report.Internet}");
        if (report.EngineError is not null) text.AppendLine("Engine error: " + report.EngineError);
        if (s.CaptureErrors.Count > 0) text.AppendLine("Capture errors: " + string.Join(", ", s.CaptureErrors));
        text.AppendLine();
        text.AppendLine("== Adapters ==");
        // Adapters are printed by interface index so the bracketed numbers line up with the "if="
        // values in the route section.
        foreach (var adapter in s.Adapters.OrderBy(a => a.InterfaceIndex))
        {
            var classification = adapter.Classification;
            text.AppendLine($"[{adapter.InterfaceIndex}] {adapter.Name} | {adapter.Description}");
            text.AppendLine($"    guid={adapter.InterfaceGuid} status={adapter.OperationalStatus} admin={adapter.AdminStatus} kind={adapter.Kind} iftype={adapter.InterfaceTypeCode?.ToString(culture) ?? "n/a"} mac={NetworkSanitizer.Mac(adapter.MacAddress) ?? "n/a"}");
            // When Classification is null, every field in this line prints empty and signals
            // prints as "[]".
            text.AppendLine($"    class: physical={classification?.IsPhysical} virtual={classification?.IsVirtual} tunnel-or-vpn-candidate={classification?.IsTunnelOrVpnCandidate} confidence={classification?.Confidence} signals=[{string.Join(", ", classification?.Signals ?? [])}]");
            text.AppendLine($"    hardware={Flag(adapter.HardwareInterface)} virtual-flag={Flag(adapter.VirtualFlag)} pnp={adapter.PnpDeviceId ?? "n/a"} device-error={adapter.DeviceErrorCode?.ToString(culture) ?? "n/a"}");
            text.AppendLine("    ipv4: " + Join(adapter.IPv4Addresses.Select(a => a.Address + "/" + a.PrefixLength + " (" + a.Origin + (a.IsLinkLocal ? ", link-local" : string.Empty) + ")")));
            text.AppendLine("    ipv6: " + Join(adapter.IPv6Addresses.Select(a => a.Address + "/" + a.PrefixLength + (a.IsLinkLocal ? " (link-local)" : string.Empty))));
            text.AppendLine($"    gateways: {Join(adapter.Gateways)} | dns: {Join(adapter.Dns.Servers)} ({adapter.Dns.Origin}) | manual-dns: {Join(adapter.Dns.ManualServers)}");
            text.AppendLine($"    dhcp: enabled={Flag(adapter.DhcpV4.Enabled)} server={adapter.DhcpV4.ServerAddress ?? "n/a"} lease-expires={adapter.DhcpV4.LeaseExpiresUtc?.ToString("yyyy-MM-dd HH:mm", culture) ?? "n/a"} | metric v4={adapter.InterfaceMetricV4?.ToString(culture) ?? "n/a"} v6={adapter.InterfaceMetricV6?.ToString(culture) ?? "n/a"}");
        }
        text.AppendLine();
        text.AppendLine("== Primary egress ==");
        AppendFamily(text, "IPv4", report.IPv4);
        AppendFamily(text, "IPv6", report.IPv6);
        text.AppendLine();
        text.AppendLine("== Default routes (prefix /0 and /1) ==");
        // Routes are grouped by family first, then by ascending metric, so the preferred route of
        // each family comes first.
        foreach (var route in s.Routes.OrderBy(r => r.Family).ThenBy(r => r.RouteMetric))
        {
            // The adapter name is resolved from the snapshot by interface index and printed as "?"
            // when no adapter matches.
            text.AppendLine($"{(route.Family == System.Net.Sockets.AddressFamily.InterNetwork ? "v4" : "v6")} {route.DestinationPrefix}/{route.PrefixLength} via {route.NextHop ?? "n/a"} if={route.InterfaceIndex} ({s.FindAdapter(route.InterfaceIndex)?.Name ?? "?"}) metric={route.RouteMetric}");
        }
        foreach (var lookup in s.RouteLookups)
        {
            // A failed lookup prints its failure reason instead of a source address.
            text.AppendLine($"route-lookup {lookup.Target}: " + (lookup.Succeeded ? "source " + lookup.SourceAddress : "failed " + lookup.FailureReason));
        }
        var policy = s.DnsPolicy;
        text.AppendLine();
        text.AppendLine("== DNS policy (read-only) ==");
        text.AppendLine($"nrpt-policy-rules={policy.NrptPolicyRules} nrpt-local-rules={policy.NrptLocalRules} policy-name-server={policy.PolicyNameServerConfigured} domain-joined={Flag(policy.DomainJoined)} read-failed={policy.ReadFailed}");
        text.AppendLine();
        text.AppendLine("== Proxy ==");
        var win = s.Proxy.WinInet;
        // Proxy server and PAC values are printed through the sanitizer, never raw, and "none" is
        // printed when it yields null.
        text.AppendLine($"WinINet: enable={Flag(win.ProxyEnable)} server={NetworkSanitizer.ProxyServer(win.ProxyServer) ?? "none"} pac={NetworkSanitizer.Url(win.AutoConfigUrl) ?? "none"} auto-detect={Flag(win.AutoDetect)} policy={win.ManagedByPolicy} stale-value={win.StaleValuePresent}");
        text.AppendLine($"WinHTTP: mode={s.Proxy.WinHttp.Mode} server={NetworkSanitizer.ProxyServer(s.Proxy.WinHttp.Server) ?? "none"}");
        text.AppendLine();
        text.AppendLine("== Services ==");
        foreach (var service in s.Services)
        {
            text.AppendLine($"{service.Name}: exists={service.Exists} status={service.Status} start={service.StartMode}");
        }
        text.AppendLine();
        text.AppendLine("== NCSI ==");
        var ncsi = s.Ncsi;
        text.AppendLine($"web probe: http://{ncsi.WebProbeHost}/{ncsi.WebProbePath} dns probe: {ncsi.DnsProbeHost} overridden={ncsi.ConfigurationOverridden} active-probing={Flag(ncsi.ActiveProbingEnabled)} disabled-by-policy={Flag(ncsi.DisabledByPolicy)}");
        text.AppendLine("windows-connectivity: " + (ncsi.WindowsConnectivity?.ToString() ?? "n/a"));
        text.AppendLine();
        text.AppendLine("== Probes ==");
        foreach (var probe in report.Probes)
        {
            // Kind is left-aligned in 18 columns so the targets line up. The error suffix appears
            // only when Error is not None. TrimEnd removes the trailing space left when Detail is
            // empty.
            text.AppendLine($"{probe.Kind,-18} {NetworkSanitizer.Evidence(probe.Target)} -> {probe.Outcome}{(probe.Error != ProbeError.None ? "/" + probe.Error : string.Empty)} {probe.DurationMs} ms {NetworkSanitizer.Evidence(probe.Detail ?? string.Empty)}".TrimEnd());
        }
        text.AppendLine();
        text.AppendLine("== Findings ==");
        // An empty findings list still gets a "(none)" line so the section is never blank.
        if (report.Findings.Count == 0) text.AppendLine("(none)");
        foreach (var finding in report.Findings)
        {
            text.AppendLine($"{finding.Code} severity={finding.Severity} confidence={finding.Confidence} repair={finding.Relevance} interface={finding.AffectedInterface ?? "-"}" + (finding.SymptomOf is not null ? " symptom-of=" + finding.SymptomOf : string.Empty) + (finding.TechnicalOnly ? " technical-only" : string.Empty));
            // Each evidence string is indented four spaces under its finding.
            foreach (var evidence in finding.Evidence) text.AppendLine("    " + evidence);
        }
        text.AppendLine();
        text.AppendLine($"== Final verdict: {report.Health} (Internet {report.Internet}) ==");
        text.AppendLine("This diagnostic is read-only: nothing was changed, reset, renewed, enabled or disabled.");
        return text.ToString();
    }

    private static void AppendFamily(StringBuilder text, string label, NetworkFamilyReport family)
    {
        // Notes are added only when present and joined with "; ", for example " notes=[a; b]".
        text.AppendLine($"{label}: state={family.State} primary={family.PrimaryInterface?.Name ?? "none"} routes={family.Routes}" + (family.Notes.Count > 0 ? " notes=[" + string.Join("; ", family.Notes) + "]" : string.Empty));
    }

    /// <summary>
    /// Unknown values print as "n/a"; true prints as lowercase "true" instead of bool's "True".
    /// </summary>
    private static string Flag(bool? value) => value?.ToString().ToLowerInvariant() ?? "n/a";

    /// <summary>
    /// An empty sequence prints as "none" so a field is never left blank in the report.
    /// </summary>
    private static string Join(IEnumerable<string> values)
    {
        var list = values.ToList();
        return list.Count == 0 ? "none" : string.Join(", ", list);
    }
}
