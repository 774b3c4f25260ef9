namespace QuaveMex.App.Services.Network;

/// <summary>
/// One diagnosed condition. The key contract: a finding names the broken INTERFACE
/// when it can — never just "Network issue". A timeout with no plausible cause is
/// reported as a timeout; the forensics are there to prove it and are never edited.
/// </summary>
public sealed record NetworkFinding
{
    /// <summary>
    /// Required. It drives UserMessageKey and UserHintKey through the catalog and is the value
    /// matched by Has, Find and another finding's SymptomOf.
    /// </summary>
    public required string Code { get; init; }
    public NetworkSeverity Severity { get; init; }
    public NetworkConfidence Confidence { get; init; }

    /// <summary>Adapter, interface or probe target the finding is about. Empty when not applicable.</summary>
    public string AffectedInterface { get; init; } = "";

    /// <summary>Raw facts behind the conclusion — tool output, timestamps, hex codes.</summary>
    public IReadOnlyList<string> Evidence { get; init; } = System.Array.Empty<string>();

    /// <summary>Resource key (or fixed fallback) for the short, plain-language message.</summary>
    public string UserMessageKey => SymptomOf is not null
        ? NetworkFindingCatalog.SymptomMessageKey(SymptomOf)
        : NetworkFindingCatalog.MessageKey(Code);

    /// <summary>Resource key for the longer "how to confirm / how to fix" explanation.</summary>
    public string UserHintKey => SymptomOf is not null
        ? NetworkFindingCatalog.SymptomHintKey
        : NetworkFindingCatalog.HintKey(Code);

    /// <summary>
    /// How a finding relates to the failure the tech is actually asking about
    /// (decided in <see cref="NetworkDiagnosticEngine.ApplyRelevance"/>). Observation
    /// only — never a trigger: observe-vs-act is <see cref="ApplyablePlanBuilder"/>'s
    /// job and deliberately not something this type decides.
    /// </summary>
    public RepairRelevance Relevance { get; init; } = RepairRelevance.None;

    /// <summary>
    /// When <see cref="IsSymptom"/>: the <see cref="Code"/> of the finding this is a
    /// consequence of (its root cause). <c>null</c> for root findings.
    /// </summary>
    public string? SymptomOf { get; init; }

    /// <summary>
    /// True for diagnosis kinds nobody here should ever be asked to act on. Never a
    /// substitute for "is there a writer behind this finding at all" — that test is
    /// <see cref="ApplyablePlanBuilder"/>'s, against the real writer list. Used only for
    /// report wording ("Read-only — never offered to apply."). Defaults true on purpose:
    /// a finding built without review must not accidentally read as repairable.
    /// </summary>
    public bool TechnicalOnly { get; init; } = true;

    /// <summary>True when this finding is a consequence of <see cref="SymptomOf"/>.</summary>
    public bool IsSymptom => SymptomOf is not null;
}

/// <summary>
/// Finding code → resource key. One definition, so the catalog of findings in
/// NetworkDiagnostics.cs and the component that renders it can never drift apart:
/// the component derives the message from the finding itself, it is never given one.
/// </summary>
public static class NetworkFindingCatalog
{
    /// <summary>The "look at the roots, not this" line every symptom wears. Shared.</summary>
    public const string SymptomHintKey = "NetDx_Symptom_Hint";

    /// <summary>
    /// Resource key for a finding's short message: the code appended to "NetDx_Msg_". For example,
    /// "NET_DNS_UNAVAILABLE" gives "NetDx_Msg_NET_DNS_UNAVAILABLE". Renaming a code therefore
    /// renames its resource key, and both must change together.
    /// </summary>
    public static string MessageKey(string code)
        => "NetDx_Msg_" + code;

    /// <summary>
    /// Same scheme as MessageKey with the "NetDx_Hint_" prefix. Symptoms never reach this method;
    /// they all share SymptomHintKey instead.
    /// </summary>
    public static string HintKey(string code)
        => "NetDx_Hint_" + code;

    /// <summary>
    /// The heading a symptom wears, chosen by which ROOT it is downstream of. A symptom
    /// whose only messages blame the browser or the site is actively misleading: the fix
    /// is somewhere else, and the real finding is being pushed into a blue note. The root
    /// code is the whole decision — callers do not name the renderer.
    /// </summary>
    public static string SymptomMessageKey(string rootCode) => rootCode switch
    {
        "NET_DNS_UNAVAILABLE" or "NET_DNS_NOT_CONFIGURED" or "NET_DNS_RESOLUTION_FAILED"
            => "NetDx_Symptom_OfDns",
        "NET_WINSOCK_CATALOG_DAMAGED"
            => "NetDx_Symptom_OfWinsock",
        // Anything not positively known to be a browser/website problem points at
        // the local stack **without naming what is broken there** — a site that
        // fails is a website problem only once the local stack is cleared, and
        // three new causes would have no wording of their own.
        _ => "NetDx_Symptom_OfLocal"
    };
}

/// <summary>
/// Per-family verdict: which IP family is usable on a network, and a first-class
/// IPv6 diagnosis instead of a pass/fail flag beside an IPv4 result.
/// </summary>
public sealed record NetworkFamilyReport
{
    /// <summary>
    /// Defaults to Unknown, so a family the engine never fills in makes no claim rather than reading
    /// as healthy.
    /// </summary>
    public IpFamilyState State { get; init; } = IpFamilyState.Unknown;

    /// <summary>The interface this family is actively used on (it owns the family's default route), if any.</summary>
    public NetworkAdapterSnapshot? PrimaryInterface { get; init; }

    public RouteClassification Routes { get; init; }

    /// <summary>Human-readable observations (route counts, gateway notes). No verdicts.</summary>
    public IReadOnlyList<string> Notes { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// Result object of one network diagnostic run. Reports diagnosed areas, an honest
/// overall verdict, the primary interface, routing and evidence-backed findings —
/// never hardware certainty or a generic "network issue".
/// </summary>
public sealed record NetworkDiagnosticReport
{
    /// <summary>
    /// Stored as UTC.
    /// </summary>
    public DateTime StartedUtc { get; init; }
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Required, so every report carries the raw snapshot it was diagnosed from, even when
    /// EngineError is set.
    /// </summary>
    public required NetworkSnapshot Snapshot { get; init; }

    public IReadOnlyList<ConnectivityProbeResult> Probes { get; init; } = System.Array.Empty<ConnectivityProbeResult>();

    /// <summary>What each address family is, separately. IPv4 and IPv6 are distinct
    /// properties of the network, never one boolean.</summary>
    public NetworkFamilyReport IPv4 { get; init; } = new();
    /// <summary>
    /// Both families start from empty reports, never null. PrimaryIPv4Interface and
    /// PrimaryIPv6Interface can therefore dereference them without a null check.
    /// </summary>
    public NetworkFamilyReport IPv6 { get; init; } = new();

    public IReadOnlyList<NetworkFinding> Findings { get; init; } = System.Array.Empty<NetworkFinding>();

    /// <summary>Combined verdict — Healthy / Degraded / Failed. Never a hard boolean down axis.</summary>
    public NetworkHealth Health { get; init; }

    /// <summary>
    /// Kept separate from Health, so overall health and internet reachability are two independent
    /// answers.
    /// </summary>
    public InternetAvailability Internet { get; init; }

    /// <summary>Set when the engine caught an internal fault. The report is still returned.</summary>
    public string? EngineError { get; init; }

    /// <summary>Primary interface actually used for IPv4 traffic, or <c>null</c>.</summary>
    public NetworkAdapterSnapshot? PrimaryIPv4Interface => IPv4.PrimaryInterface;

    /// <summary>Primary interface actually used for IPv6 traffic, or <c>null</c>.</summary>
    public NetworkAdapterSnapshot? PrimaryIPv6Interface => IPv6.PrimaryInterface;

    /// <summary>
    /// Filters on Severity alone and is re-evaluated on every enumeration. A finding counts here
    /// whether or not it is a symptom.
    /// </summary>
    public IEnumerable<NetworkFinding> Problems => Findings.Where(f => f.Severity == NetworkSeverity.Problem);
    public IEnumerable<NetworkFinding> Warnings => Findings.Where(f => f.Severity == NetworkSeverity.Warning);

    /// <summary>
    /// Matches Code exactly and case-sensitively. When several findings share a code, Has only
    /// reports that one exists, and Find returns the first in list order.
    /// </summary>
    public bool Has(string code) => Findings.Any(f => f.Code == code);
    public NetworkFinding? Find(string code) => Findings.FirstOrDefault(f => f.Code == code);
}

/// <summary>
/// Externally visible probe endpoints. All transient internet
/// dependence lives here so the engine itself stays infrastructure-free.
/// </summary>
public sealed record NetworkProbeOptions
{
    public IReadOnlyList<string> DnsNames { get; init; } =
        new[] { "www.msftconnecttest.com", "www.cloudflare.com", "www.google.com" };

    public IReadOnlyList<string> HttpsUrls { get; init; } =
        new[]
        {
            "https://www.cloudflare.com/cdn-cgi/trace",
            "https://www.google.com/generate_204",
            "https://www.microsoft.com/"
        };

    /// <summary>
    /// Entries are IP literals in "host:port" form. Because no name lookup is needed to reach them,
    /// a TCP result here can be read separately from the DNS probes.
    /// </summary>
    public IReadOnlyList<string> TcpTargets { get; init; } =
        new[] { "1.1.1.1:443", "8.8.8.8:443" };

    /// <summary>
    /// IPv6 TCP targets are kept separate from TcpTargets so the IPv6 family can be tested on its
    /// own. Brackets around the literal keep its colons apart from the ":443" port.
    /// </summary>
    public IReadOnlyList<string> Ipv6TcpTargets { get; init; } = new[] { "[2606:4700:4700::1111]:443" };

    /// <summary>
    /// Route lookup targets are bare addresses with no port. The list mixes both families, so each
    /// family's default route can be looked up against the same public resolvers.
    /// </summary>
    public IReadOnlyList<string> RouteLookupTargets { get; init; } =
        new[] { "1.1.1.1", "8.8.8.8", "2606:4700:4700::1111" };

    /// <summary>
    /// Defaults to 4 seconds. Raising it makes a run on a dead network take longer; lowering it
    /// risks timeouts on slow links that do work.
    /// </summary>
    public System.TimeSpan Timeout { get; init; } = System.TimeSpan.FromSeconds(4);
    public bool UseIcmp { get; init; } = true;
}
