/*
 * Builds one read-only network snapshot by running independent collectors in sequence on a worker
 * thread. Each collector reads WMI classes, the IP helper data exposed by
 * System.Net.NetworkInformation, the registry or native WinHTTP and COM calls, and maps the raw
 * values to snapshot records. Adapter data joins three sources through one normalized GUID key,
 * plus a metric table keyed by interface index and address family. All WMI access goes through the
 * shared Query helper, which disposes every result object after its callback. Cancellation is only
 * checked between collectors.
 */
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// Reads the network configuration of this Windows machine: adapters (MSFT_NetAdapter,
/// Win32_NetworkAdapter, the IP helper tables and the Tcpip registry keys), default routes and
/// interface metrics, route lookups, proxy, services, NCSI, hosts file, Winsock catalog and DNS
/// policy. Read-only. A collector that fails is named in CaptureErrors and the rest still run.
/// </summary>
public sealed class WindowsNetworkSnapshotProvider : INetworkSnapshotProvider
{
    /// <summary>
    /// WMI namespace for the classic Win32_* classes (network adapters, services, computer system).
    /// </summary>
    private const string Cimv2 = @"root\cimv2";
    /// <summary>
    /// WMI namespace for the MSFT_Net* classes (adapters, IP interfaces, routes).
    /// </summary>
    private const string StandardCimv2 = @"root\StandardCimv2";
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// The services that ReadServices reports on; the order of this array is the order of its
    /// result.
    /// </summary>
    private static readonly string[] ServiceNames = ["Dhcp", "Dnscache", "NlaSvc", "WlanSvc", "BFE", "MpsSvc"];

    /// <summary>
    /// Task.Run moves the blocking WMI and registry calls off the caller's thread. Passing the
    /// token means an already-cancelled token gives a cancelled task without starting Capture.
    /// </summary>
    public Task<NetworkSnapshot> CaptureAsync(NetworkProbeOptions options, CancellationToken cancellationToken)
        => Task.Run(() => Capture(options, cancellationToken), cancellationToken);

    private static NetworkSnapshot Capture(NetworkProbeOptions options, CancellationToken token)
    {
        // Shared by every Collect call and handed out as CaptureErrors, so it lists failures in
        // collector order.
        var errors = new List<string>();
        // Wraps one collector. On any exception other than cancellation it records
        // "name:ExceptionType" and returns the fallback. For example, a ManagementException in
        // routes gives "routes:ManagementException" and an empty Routes list.
        T Collect<T>(string name, Func<T> read, T fallback)
        {
            // Cancellation is checked before each collector starts; a collector that is already
            // running is not interrupted.
            token.ThrowIfCancellationRequested();
            try { return read(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add(name + ":" + ex.GetType().Name); return fallback; }
        }

        // The collectors run one after another in initializer order, and none depends on another's
        // result.
        var snapshot = new NetworkSnapshot
        {
            Adapters = Collect("adapters", ReadAdapters, Array.Empty<NetworkAdapterSnapshot>()),
            Routes = Collect("routes", ReadDefaultRoutes, Array.Empty<RouteSnapshot>()),
            RouteLookups = Collect("route-lookups", () => LookupRoutes(options.RouteLookupTargets), Array.Empty<RouteLookupSnapshot>()),
            Proxy = Collect("proxy", () => new ProxySnapshot { WinInet = ReadWinInet(), WinHttp = ReadWinHttpProxy() }, new ProxySnapshot()),
            Services = Collect("services", ReadServices, Array.Empty<NetworkServiceSnapshot>()),
            Ncsi = Collect("ncsi", ReadNcsi, new NcsiConfigSnapshot()),
            Hosts = Collect("hosts", () => HostsFileParser.Read(HostsFileParser.DefaultPath), new HostsFileSnapshot { Exists = true, ReadFailed = true }),
            Winsock = Collect("winsock", ReadWinsock, new WinsockCatalogSnapshot { ReadFailed = true }),
            DnsPolicy = Collect("dns-policy", ReadDnsPolicy, new DnsPolicySnapshot { ReadFailed = true }),
        };
        // CapturedUtc is set after every collector has finished, so it marks the end of the
        // capture, not its start.
        return snapshot with { CapturedUtc = DateTime.UtcNow, CaptureErrors = errors };
    }

    // ------------------------------------------------------------------ adapters

    private static IReadOnlyList<NetworkAdapterSnapshot> ReadAdapters()
    {
        // Interface metric per (interface index, address family). A missing index becomes -1 and a
        // missing family 0, and a later row with the same key overwrites an earlier one.
        var metrics = new Dictionary<(int Index, int Family), int>();
        Query(StandardCimv2, "SELECT InterfaceIndex, AddressFamily, InterfaceMetric FROM MSFT_NetIPInterface", o =>
            metrics[(Int(o["InterfaceIndex"]) ?? -1, Int(o["AddressFamily"]) ?? 0)] = Int(o["InterfaceMetric"]) ?? 0);
        // Win32_NetworkAdapter data keyed by normalized GUID, matched case-insensitively; a
        // duplicate GUID keeps the last row.
        var devices = new Dictionary<string, (int? Error, bool? Enabled, string? Pnp, string? Mac)>(StringComparer.OrdinalIgnoreCase);
        Query(Cimv2, "SELECT GUID, ConfigManagerErrorCode, NetEnabled, PNPDeviceID, MACAddress FROM Win32_NetworkAdapter WHERE GUID IS NOT NULL", o =>
            devices[NormalizeGuid(o["GUID"] as string)] = (Int(o["ConfigManagerErrorCode"]), o["NetEnabled"] as bool?, o["PNPDeviceID"] as string, o["MACAddress"] as string));
        // Live IP-helper interfaces, keyed by the same normalized GUID so the three sources can be
        // joined.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(n => NormalizeGuid(n.Id), StringComparer.OrdinalIgnoreCase);

        var adapters = new List<NetworkAdapterSnapshot>();
        Query(StandardCimv2, "SELECT * FROM MSFT_NetAdapter", o =>
        {
            // Hidden adapters are left out of the result entirely.
            if (o["Hidden"] is true) return;
            // InterfaceGuid is preferred and DeviceID is the fallback. Normalizing strips braces
            // and case so the lookups below match.
            var guid = NormalizeGuid(o["InterfaceGuid"] as string ?? o["DeviceID"] as string);
            var index = Int(o["InterfaceIndex"]) ?? -1;
            // On a miss the tuple stays default (all fields null) and live stays null;
            // BuildAdapter handles both.
            devices.TryGetValue(guid, out var device);
            interfaces.TryGetValue(guid, out var live);
            var adapter = BuildAdapter(o, guid, index, device, live, metrics);
            // The classifier receives the fully built snapshot, and its verdict is then added with
            // a with-expression.
            adapters.Add(adapter with { Classification = NetworkAdapterClassifier.Classify(adapter) });
        });
        return adapters;
    }

    private static NetworkAdapterSnapshot BuildAdapter(ManagementBaseObject o, string guid, int index,
        (int? Error, bool? Enabled, string? Pnp, string? Mac) device, NetworkInterface? live, Dictionary<(int Index, int Family), int> metrics)
    {
        // Null when the adapter has no live interface. Every IP-derived field below then becomes
        // null or an empty array.
        var properties = live?.GetIPProperties();
        // Try turns the listed IP helper, COM and cast failures into null, for example when a
        // family is not configured on the interface.
        var v4 = Try(() => properties?.GetIPv4Properties());
        var v6 = Try(() => properties?.GetIPv6Properties());
        // The Tcpip key name needs braces around the GUID, which NormalizeGuid removed. The key
        // may be missing, so every read through it is null-conditional.
        using var tcpip = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{" + guid + "}");
        // Statically configured DNS servers from NameServer. A non-empty list decides the DNS
        // origin below.
        var manualDns = Split(tcpip?.GetValue("NameServer") as string);
        // Prefers the live IPv4 DHCP flag and falls back to the registry EnableDHCP DWORD
        // (non-zero means enabled); null when neither is available.
        var dhcpEnabled = v4?.IsDhcpEnabled ?? (tcpip?.GetValue("EnableDHCP") is int e ? e != 0 : null);
        // Effective DNS servers. Origin is Manual when NameServer lists any server; otherwise
        // DhcpAssigned when servers exist and DHCP is known to be on; otherwise Unknown.
        var servers = properties?.DnsAddresses.Select(a => a.ToString()).ToArray() ?? [];
        var state = Int(o["State"]);
        // AdminStatus checks Disabled first (State 3 or admin 2), then Enabled (State 1 or 2, or
        // admin 1), else Unknown. So State 2 with admin 2 reports Disabled.
        var admin = Int(o["InterfaceAdminStatus"]);
        // Kind maps a few type codes; null gives Unknown and any other code gives Other, while
        // InterfaceTypeCode keeps the raw value.
        var ifType = Int(o["InterfaceType"]);

        // The GUID is braced again for output. Speed is clamped to long.MaxValue. Gateways drop
        // unspecified addresses. The DHCP server comes from the first live IPv4 DHCP address, else
        // the registry. The IPv4 metric uses (index, 2); the IPv6 metric uses the IPv6 index, or
        // the main index, with family 23.
        return new NetworkAdapterSnapshot
        {
            InterfaceGuid = "{" + guid + "}",
            InterfaceIndex = index,
            Ipv6InterfaceIndex = v6?.Index,
            Name = o["Name"] as string ?? live?.Name ?? string.Empty,
            Description = o["InterfaceDescription"] as string ?? live?.Description ?? string.Empty,
            OperationalStatus = Int(o["InterfaceOperationalStatus"]) switch
            {
                1 => AdapterOperationalState.Up, 2 => AdapterOperationalState.Down, 3 => AdapterOperationalState.Testing,
                5 => AdapterOperationalState.Dormant, 6 => AdapterOperationalState.NotPresent,
                7 => AdapterOperationalState.LowerLayerDown, _ => AdapterOperationalState.Unknown
            },
            AdminStatus = state == 3 || admin == 2 ? AdapterAdminState.Disabled
                : state is 1 or 2 || admin == 1 ? AdapterAdminState.Enabled : AdapterAdminState.Unknown,
            Kind = ifType switch
            {
                6 => AdapterKind.Ethernet, 71 => AdapterKind.Wireless, 24 => AdapterKind.Loopback,
                131 => AdapterKind.Tunnel, 23 => AdapterKind.Ppp, null => AdapterKind.Unknown, _ => AdapterKind.Other
            },
            InterfaceTypeCode = ifType,
            HardwareInterface = o["HardwareInterface"] as bool?,
            VirtualFlag = o["Virtual"] as bool?,
            PnpDeviceId = o["PnPDeviceID"] as string ?? device.Pnp,
            ComponentId = o["ComponentID"] as string,
            // The MAC in use, as the adapter write checks it (Win32_NetworkAdapter); the burned-in one only when
            // the adapter is off and reports none.
            MacAddress = device.Mac ?? live?.GetPhysicalAddress().ToString() ?? o["PermanentAddress"] as string,
            SpeedBitsPerSecond = o["Speed"] is ulong speed ? (long)Math.Min(speed, long.MaxValue) : null,
            DeviceErrorCode = device.Error,
            NetEnabled = device.Enabled,
            IpAddresses = properties?.UnicastAddresses.Select(u => new IpAddressSnapshot
            {
                Address = u.Address.ToString(),
                Family = u.Address.AddressFamily,
                PrefixLength = u.PrefixLength,
                Origin = u.PrefixOrigin switch
                {
                    PrefixOrigin.Dhcp => IpAddressOrigin.Dhcp, PrefixOrigin.Manual => IpAddressOrigin.Manual,
                    PrefixOrigin.WellKnown => IpAddressOrigin.WellKnown,
                    PrefixOrigin.RouterAdvertisement => IpAddressOrigin.RouterAdvertisement, _ => IpAddressOrigin.Other
                },
                DuplicateAddressState = u.DuplicateAddressDetectionState.ToString()
            }).ToArray() ?? [],
            Gateways = properties?.GatewayAddresses.Select(g => g.Address.ToString())
                .Where(g => !NetworkAddressRules.IsUnspecified(g)).ToArray() ?? [],
            Dns = new DnsConfigurationSnapshot
            {
                Servers = servers,
                ManualServers = manualDns,
                Origin = manualDns.Count > 0 ? DnsOrigin.Manual : servers.Length > 0 && dhcpEnabled == true ? DnsOrigin.DhcpAssigned : DnsOrigin.Unknown,
                ConnectionSuffix = properties?.DnsSuffix
            },
            DhcpV4 = new DhcpSnapshot
            {
                Enabled = dhcpEnabled,
                ServerAddress = properties?.DhcpServerAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString()
                                ?? tcpip?.GetValue("DhcpServer") as string,
                LeaseObtainedUtc = UnixTime(tcpip?.GetValue("LeaseObtainedTime")),
                LeaseExpiresUtc = UnixTime(tcpip?.GetValue("LeaseTerminatesTime"))
            },
            InterfaceMetricV4 = metrics.TryGetValue((index, 2), out var m4) ? m4 : null,
            InterfaceMetricV6 = metrics.TryGetValue((v6?.Index ?? index, 23), out var m6) ? m6 : null
        };
    }

    /// <summary>
    /// Returns rows for the /0 default prefixes and also for the /1 pairs that together cover a
    /// whole address space, for both families.
    /// </summary>
    private static IReadOnlyList<RouteSnapshot> ReadDefaultRoutes()
    {
        var routes = new List<RouteSnapshot>();
        Query(StandardCimv2, "SELECT DestinationPrefix, NextHop, InterfaceIndex, RouteMetric, AddressFamily FROM MSFT_NetRoute " +
            "WHERE DestinationPrefix = '0.0.0.0/0' OR DestinationPrefix = '0.0.0.0/1' OR DestinationPrefix = '128.0.0.0/1' " +
            "OR DestinationPrefix = '::/0' OR DestinationPrefix = '::/1' OR DestinationPrefix = '8000::/1'", o =>
        {
            var prefix = (o["DestinationPrefix"] as string ?? "/").Split('/');
            // Family 23 maps to IPv6; every other value, including null, is treated as IPv4.
            routes.Add(new RouteSnapshot
            {
                Family = Int(o["AddressFamily"]) == 23 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
                DestinationPrefix = prefix[0],
                PrefixLength = int.TryParse(prefix[^1], out var length) ? length : -1,
                NextHop = o["NextHop"] as string,
                InterfaceIndex = Int(o["InterfaceIndex"]) ?? -1,
                RouteMetric = Int(o["RouteMetric"]) ?? 0
            });
        });
        return routes;
    }

    /// <summary>
    /// Connecting a UDP socket sends nothing; it only makes the stack choose the route and the
    /// source address it would use for that destination.
    /// </summary>
    private static IReadOnlyList<RouteLookupSnapshot> LookupRoutes(IReadOnlyList<string> targets)
    {
        var lookups = new List<RouteLookupSnapshot>();
        foreach (var target in targets)
        {
            // Targets that are not IP literals are skipped and produce no entry at all.
            if (!IPAddress.TryParse(target, out var address)) continue;
            try
            {
                using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Connecting a UDP socket needs a port, so 53 is used; the port has no effect on
                // which route is chosen.
                socket.Connect(address, 53);
                lookups.Add(new RouteLookupSnapshot
                {
                    Family = address.AddressFamily, Target = target, Succeeded = true,
                    SourceAddress = (socket.LocalEndPoint as IPEndPoint)?.Address.ToString()
                });
            }
            catch (SocketException ex)
            {
                // Only SocketException is recorded per target. Any other exception escapes to
                // Collect, which then discards all lookups.
                lookups.Add(new RouteLookupSnapshot { Family = address.AddressFamily, Target = target, FailureReason = "socket-error:" + ex.SocketErrorCode });
            }
        }
        return lookups;
    }

    // ------------------------------------------------------------------ proxy

    private static WinInetProxySnapshot ReadWinInet()
    {
        // Per-user WinInet settings. Either key can be missing, which leaves the matching fields
        // null.
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettings);
        using var connections = Registry.CurrentUser.OpenSubKey(InternetSettings + @"\Connections");
        // Byte 8 of DefaultConnectionSettings holds the connection flags; 0x08 is "detect automatically".
        bool? autoDetect = connections?.GetValue("DefaultConnectionSettings") is byte[] { Length: > 8 } flags ? (flags[8] & 0x08) != 0 : null;
        // Collects each policy key that contains at least one proxy-related value; ManagedByPolicy
        // is true when any is found.
        var sources = new List<string>();
        foreach (var (hive, path) in new[]
                 {
                     (Registry.LocalMachine, @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings"),
                     (Registry.CurrentUser, @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings"),
                     (Registry.CurrentUser, @"Software\Policies\Microsoft\Internet Explorer\Control Panel")
                 })
        {
            using var policy = hive.OpenSubKey(path);
            // "== true" treats a missing policy key (null) as not matching. A source is recorded
            // as, for example, "HKEY_CURRENT_USER\Software\Policies\…".
            if (policy?.GetValueNames().Any(n => n is "ProxyServer" or "ProxyEnable" or "AutoConfigURL" or "AutoDetect" or "Proxy" or "AutoConfig") == true)
                sources.Add(hive.Name + "\\" + path);
        }
        return new WinInetProxySnapshot
        {
            ProxyEnable = key?.GetValue("ProxyEnable") is int enable ? enable != 0 : null,
            ProxyServer = key?.GetValue("ProxyServer") as string,
            AutoConfigUrl = key?.GetValue("AutoConfigURL") as string,
            AutoDetect = autoDetect,
            ManagedByPolicy = sources.Count > 0,
            PolicySources = sources
        };
    }

    /// <summary>
    /// Sequential layout keeps the native field order: access type, then two pointers to Unicode
    /// strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinHttpProxyInfo
    {
        public uint AccessType;
        public IntPtr Proxy;
        public IntPtr ProxyBypass;
    }

    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpGetDefaultProxyConfiguration(ref WinHttpProxyInfo info);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>The machine-wide WinHTTP proxy, as "netsh winhttp show proxy" reports it.</summary>
    public static WinHttpProxySnapshot ReadWinHttpProxy()
    {
        var info = new WinHttpProxyInfo();
        // On failure no strings were allocated, so the method returns Unknown with nothing to
        // free.
        if (!WinHttpGetDefaultProxyConfiguration(ref info)) return new WinHttpProxySnapshot { Mode = WinHttpProxyMode.Unknown };
        try
        {
            // Access type 3 maps to Proxy and 4 to Automatic; every other value is reported as
            // Direct.
            return new WinHttpProxySnapshot
            {
                Mode = info.AccessType switch { 3 => WinHttpProxyMode.Proxy, 4 => WinHttpProxyMode.Automatic, _ => WinHttpProxyMode.Direct },
                Server = Marshal.PtrToStringUni(info.Proxy),
                Bypass = Marshal.PtrToStringUni(info.ProxyBypass)
            };
        }
        finally
        {
            // The strings are copied first, then the WinHTTP-allocated buffers are freed in
            // finally even if copying throws; zero pointers are skipped.
            if (info.Proxy != IntPtr.Zero) GlobalFree(info.Proxy);
            if (info.ProxyBypass != IntPtr.Zero) GlobalFree(info.ProxyBypass);
        }
    }

    // ------------------------------------------------------------------ services, NCSI, policy

    private static IReadOnlyList<NetworkServiceSnapshot> ReadServices()
    {
        var found = new Dictionary<string, NetworkServiceSnapshot>(StringComparer.OrdinalIgnoreCase);
        // The WHERE clause is built only from the fixed ServiceNames array, one equality test per
        // name joined with OR.
        Query(Cimv2, "SELECT Name, State, StartMode FROM Win32_Service WHERE " + string.Join(" OR ", ServiceNames.Select(n => "Name = '" + n + "'")), o =>
        {
            var name = o["Name"] as string ?? string.Empty;
            found[name] = new NetworkServiceSnapshot { Name = name, Exists = true, Status = RunState(o["State"] as string), StartMode = StartMode(o["StartMode"] as string) };
        });
        // Always returns one entry per configured name, in ServiceNames order; a service WMI did
        // not return gets Exists = false.
        return ServiceNames.Select(n => found.TryGetValue(n, out var s) ? s : new NetworkServiceSnapshot { Name = n, Exists = false }).ToArray();
    }

    /// <summary>
    /// The match is case-sensitive. Null gives Unknown, and any other string gives Other, not
    /// Unknown.
    /// </summary>
    public static ServiceRunState RunState(string? state) => state switch
    {
        null => ServiceRunState.Unknown, "Running" => ServiceRunState.Running, "Stopped" => ServiceRunState.Stopped, _ => ServiceRunState.Other
    };

    /// <summary>
    /// Unlike RunState, both null and unrecognized modes give Unknown.
    /// </summary>
    public static ServiceStartMode StartMode(string? mode) => mode switch
    {
        "Auto" => ServiceStartMode.Auto, "Manual" => ServiceStartMode.Manual, "Disabled" => ServiceStartMode.Disabled, _ => ServiceStartMode.Unknown
    };

    private static NcsiConfigSnapshot ReadNcsi()
    {
        // A default-constructed snapshot serves as the baseline both for missing registry values
        // and for the override check.
        var defaults = new NcsiConfigSnapshot();
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet");
        using var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator");
        var ncsi = new NcsiConfigSnapshot
        {
            WebProbeHost = key?.GetValue("ActiveWebProbeHost") as string ?? defaults.WebProbeHost,
            WebProbePath = key?.GetValue("ActiveWebProbePath") as string ?? defaults.WebProbePath,
            WebProbeExpectedContent = key?.GetValue("ActiveWebProbeContent") as string ?? defaults.WebProbeExpectedContent,
            DnsProbeHost = key?.GetValue("ActiveDnsProbeHost") as string ?? defaults.DnsProbeHost,
            DnsProbeExpectedAddress = key?.GetValue("ActiveDnsProbeContent") as string ?? defaults.DnsProbeExpectedAddress,
            ActiveProbingEnabled = key?.GetValue("EnableActiveProbing") is int probing ? probing != 0 : null,
            DisabledByPolicy = policy?.GetValue("NoActiveProbe") is int noProbe ? noProbe != 0 : null,
            WindowsConnectivity = Try(ReadNlmConnectivity)
        };
        // Override means any of the five probe strings differs from its default, compared with
        // ordinal string equality; the probing flags do not count.
        return ncsi with
        {
            ConfigurationOverridden = ncsi.WebProbeHost != defaults.WebProbeHost || ncsi.WebProbePath != defaults.WebProbePath
                || ncsi.WebProbeExpectedContent != defaults.WebProbeExpectedContent || ncsi.DnsProbeHost != defaults.DnsProbeHost
                || ncsi.DnsProbeExpectedAddress != defaults.DnsProbeExpectedAddress
        };
    }

    /// <summary>Windows' own verdict, from the Network List Manager (INetworkListManager::GetConnectivity).</summary>
    private static NlmConnectivity? ReadNlmConnectivity()
    {
        // A null type means the COM class is not available, and the result is then null.
        var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
        if (type is null) return null;
        var manager = Activator.CreateInstance(type);
        // The late-bound call wraps a failure inside the method in TargetInvocationException,
        // which the enum Try overload catches. The result goes through Int32 before the enum cast.
        // The COM object is released in every case.
        try { return (NlmConnectivity)Convert.ToInt32(type.InvokeMember("GetConnectivity", BindingFlags.InvokeMethod, null, manager, null)); }
        finally { if (manager is not null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager); }
    }

    private static DnsPolicySnapshot ReadDnsPolicy()
    {
        using var nrptPolicy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig");
        using var nrptLocal = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig");
        using var client = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient");
        // Stays null if the query returns no row; with several rows the last one wins.
        bool? domainJoined = null;
        Query(Cimv2, "SELECT PartOfDomain FROM Win32_ComputerSystem", o => domainJoined = o["PartOfDomain"] as bool?);
        // A lifted comparison with a missing key (null) yields false, so the two NRPT flags are
        // false, not null, when the key does not exist.
        return new DnsPolicySnapshot
        {
            NrptPolicyRules = nrptPolicy?.SubKeyCount > 0,
            NrptLocalRules = nrptLocal?.SubKeyCount > 0,
            PolicyNameServerConfigured = !string.IsNullOrWhiteSpace(client?.GetValue("NameServer") as string),
            DomainJoined = domainJoined
        };
    }

    // ------------------------------------------------------------------ Winsock catalog

    /// <summary>
    /// Every provider DLL of the protocol and name-space catalogs; a DLL that is not on disk is a
    /// problem, a DLL outside the Windows folder is a third-party provider.
    /// </summary>
    private static WinsockCatalogSnapshot ReadWinsock()
    {
        const string root = @"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters\";
        var providers = new List<WinsockProviderEntry>();
        // Two catalogs times two entry keys gives four registry paths; any that are absent are
        // skipped.
        foreach (var catalog in new[] { "Protocol_Catalog9", "NameSpace_Catalog5" })
        foreach (var entries in new[] { @"\Catalog_Entries", @"\Catalog_Entries64" })
        {
            using var key = Registry.LocalMachine.OpenSubKey(root + catalog + entries);
            if (key is null) continue;
            foreach (var id in key.GetSubKeyNames())
            {
                using var entry = key.OpenSubKey(id);
                // LibraryPath is preferred. Otherwise the text at the start of PackedCatalogItem
                // is read, up to 260 bytes, and cut at the first NUL.
                var path = entry?.GetValue("LibraryPath") as string
                           ?? (entry?.GetValue("PackedCatalogItem") is byte[] packed ? System.Text.Encoding.Default.GetString(packed, 0, Math.Min(260, packed.Length)).Split('\0')[0] : null);
                // Entries with no readable path are dropped, so they appear neither among the
                // providers nor as problems.
                if (string.IsNullOrWhiteSpace(path)) continue;
                var full = Environment.ExpandEnvironmentVariables(path);
                // A case-insensitive prefix test on the expanded path. For example,
                // "%SystemRoot%\system32\x.dll" expands under the Windows folder and counts as a
                // Windows component.
                var windows = full.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase);
                providers.Add(new WinsockProviderEntry(catalog + entries, id, full, File.Exists(full), windows));
            }
        }
        // Problems gets one "missing-file:catalog:entry:file" string per absent DLL. Third-party
        // providers are file names, de-duplicated case-insensitively.
        return new WinsockCatalogSnapshot
        {
            Providers = providers,
            Problems = providers.Where(p => !p.FileExists).Select(p => "missing-file:" + p.Catalog + ":" + p.EntryId + ":" + Path.GetFileName(p.LibraryPath)).ToArray(),
            ThirdPartyProviders = providers.Where(p => !p.IsWindowsComponent).Select(p => Path.GetFileName(p.LibraryPath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    // ------------------------------------------------------------------ helpers

    private static void Query(string scope, string wql, Action<ManagementBaseObject> read)
    {
        // Disposes the searcher, the result collection and each item once its callback returns, so
        // callbacks must copy values rather than keep the object.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var results = searcher.Get();
        foreach (ManagementBaseObject item in results)
        {
            using (item) read(item);
        }
    }

    /// <summary>
    /// Only the three listed exception types become null; any other exception escapes to Collect
    /// and fails the whole collector.
    /// </summary>
    private static T? Try<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception ex) when (ex is NetworkInformationException or COMException or InvalidCastException) { return null; }
    }

    /// <summary>
    /// A separate overload is needed because the class constraint on Try&lt;T&gt; excludes the
    /// nullable enum, and this one catches the COM reflection failures.
    /// </summary>
    private static NlmConnectivity? Try(Func<NlmConnectivity?> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is COMException or InvalidCastException or TargetInvocationException or MissingMethodException) { return null; }
    }

    /// <summary>
    /// Example: " {ab12-cd} " becomes "AB12-CD"; null becomes an empty string.
    /// </summary>
    private static string NormalizeGuid(string? value) => (value ?? string.Empty).Trim().Trim('{', '}').ToUpperInvariant();

    /// <summary>
    /// Convert.ToInt32 accepts the boxed unsigned and 16-bit WMI types; a value above int.MaxValue
    /// throws OverflowException.
    /// </summary>
    private static int? Int(object? value) => value is null ? null : Convert.ToInt32(value);

    private static IReadOnlyList<string> Split(string? value)
        => (value ?? string.Empty).Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Only positive int values count, as seconds since the Unix epoch in UTC (86400 is one day
    /// after it); zero, missing or non-int values give null.
    /// </summary>
    private static DateTime? UnixTime(object? value)
        => value is int seconds && seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds((uint)seconds).UtcDateTime : null;
}
