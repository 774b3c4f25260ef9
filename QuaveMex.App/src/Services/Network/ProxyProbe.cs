/*
 * Immutable snapshots of the machine's network settings: manual WinINet proxy and PAC/auto-detect,
 * WinHTTP proxy, service state, NCSI probe configuration and DNS policy presence. ProxySnapshot
 * joins the two proxy snapshots, and the computed properties turn the raw fields into yes/no
 * answers that callers can read without redoing the checks.
 */
namespace QuaveMex.App.Services.Network;

// Состояние системного прокси/PAC на момент сканирования.

public sealed record WinInetProxySnapshot
{
    /// <summary>
    /// Both derived flags treat null here the same as false, so only an explicit true counts as
    /// enabled.
    /// </summary>
    public bool? ProxyEnable { get; init; }
    public string? ProxyServer { get; init; }
    public string? AutoConfigUrl { get; init; }
    public bool? AutoDetect { get; init; }
    public bool ManagedByPolicy { get; init; }
    public IReadOnlyList<string> PolicySources { get; init; } = Array.Empty<string>();

    // Реально активный ручной прокси: Enable + не пустой сервер.
    public bool ProxyActive => ProxyEnable == true && !string.IsNullOrWhiteSpace(ProxyServer);

    // Сервер записан, но прокси не включён — остаточное значение.
    public bool StaleValuePresent => ProxyEnable != true && !string.IsNullOrWhiteSpace(ProxyServer);
}

public sealed record WinHttpProxySnapshot
{
    public WinHttpProxyMode Mode { get; init; }
    public string? Server { get; init; }
    public string? Bypass { get; init; }
}

public sealed record ProxySnapshot
{
    /// <summary>
    /// Both parts default to empty instances, so WinInet and WinHttp chains like
    /// WinInet.ProxyActive do not hit null when an initializer omits them.
    /// </summary>
    public WinInetProxySnapshot WinInet { get; init; } = new();
    public WinHttpProxySnapshot WinHttp { get; init; } = new();

    /// <summary>
    /// A stale server with Enable not true does not count, because only ProxyActive is checked; a
    /// non-blank PAC URL counts even when ProxyEnable is false.
    /// </summary>
    public bool AnyProxyOrPacConfigured =>
        WinInet.ProxyActive
        || !string.IsNullOrWhiteSpace(WinInet.AutoConfigUrl)
        || WinInet.AutoDetect == true
        || WinHttp.Mode is WinHttpProxyMode.Proxy or WinHttpProxyMode.Automatic;
}

// Операционное состояние сервиса.
public sealed record NetworkServiceSnapshot
{
    public required string Name { get; init; }
    public bool Exists { get; init; }
    public ServiceRunState Status { get; init; }
    public ServiceStartMode StartMode { get; init; }
}

// Конфигурация NCSI-проб и последняя классификация подключения Windows.
public sealed record NcsiConfigSnapshot
{
    // Значения по умолчанию — стандартные NCSI-пробы Windows.
    public string WebProbeHost { get; init; } = "www.msftconnecttest.com";
    public string WebProbePath { get; init; } = "connecttest.txt";
    public string? WebProbeExpectedContent { get; init; } = "Microsoft Connect Test";
    public string DnsProbeHost { get; init; } = "dns.msftncsi.com";
    public string DnsProbeExpectedAddress { get; init; } = "131.107.255.255";
    /// <summary>
    /// Left null unless set, so callers can tell "not read" from an explicit false.
    /// </summary>
    public bool? ActiveProbingEnabled { get; init; }
    public bool? DisabledByPolicy { get; init; }
    public bool ConfigurationOverridden { get; init; }
    public NlmConnectivity? WindowsConnectivity { get; init; }
}

// Наличие DNS-политик без их парсинга.
public sealed record DnsPolicySnapshot
{
    public bool NrptPolicyRules { get; init; }
    public bool NrptLocalRules { get; init; }
    public bool PolicyNameServerConfigured { get; init; }
    public bool? DomainJoined { get; init; }
    public bool ReadFailed { get; init; }

    /// <summary>
    /// DomainJoined null counts as no policy, and ReadFailed is not consulted, so a failed read
    /// with every flag false reports AnyPolicy as false.
    /// </summary>
    public bool AnyPolicy =>
        NrptPolicyRules || NrptLocalRules || PolicyNameServerConfigured
        || DomainJoined == true;
}
