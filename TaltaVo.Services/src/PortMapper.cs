/*
 * Finds the default IPv4 gateway and probes it for NAT-PMP and UPnP-IGD at the same time, storing
 * what it learns in one shared Gateway that MapAsync and UnmapAsync reuse. Prepare starts
 * discovery in the background and repeats it only after the previous run has finished and ten
 * minutes have passed since it began. MapAsync tries NAT-PMP first and then UPnP AddPortMapping
 * over several candidate external ports. ViaPmp records which protocol produced each external
 * port, so UnmapAsync can remove the mapping the same way. UPnP traffic only goes to hosts whose
 * address equals the gateway's.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace TaltaVo.Services;

/// <summary>
/// Best-effort port forwarding with the user's own router: NAT-PMP (RFC 6886) first, UPnP-IGD as a
/// fallback. Every failure leaves the NAT class unchanged; nothing here is ever fatal.
/// </summary>
public static class PortMapper
{
    public enum Proto { Tcp, Udp }
    /// <summary>
    /// When false, Prepare and MapAsync return at once without discovering anything; UnmapAsync
    /// does not check this flag.
    /// </summary>
    public static bool Enabled { get; set; } = true;
    /// <summary>
    /// Receives discovery results and mapping failure messages; when left null, nothing is
    /// reported.
    /// </summary>
    public static Action<string>? Log { get; set; }
    /// <summary>External endpoint that was actually mapped on a direct port.</summary>
    public static IPEndPoint? DirectPortPublic { get; set; }

    /// <summary>Ports mapped through PCP/NAT-PMP in this process's lifetime, so we know not to send a UPnP unmap for them.</summary>
    private static readonly ConcurrentDictionary<(Proto, int externalPort), bool> ViaPmp = new();

    /// <summary>
    /// Holds the result of one discovery run. The NAT-PMP probe and the UPnP search fill it
    /// concurrently, and both set External only while it is null, so whichever learns the address
    /// first keeps it.
    /// </summary>
    private sealed class Gateway
    {
        public IPAddress Router = IPAddress.None, Local = IPAddress.None;
        public bool NatPmp; public IPAddress? External;
        public Uri? UpnpControl; public string UpnpService = "";
    }

    /// <summary>
    /// The running or finished discovery task. Prepare replaces it, and MapAsync awaits it when no
    /// gateway has been cached yet.
    /// </summary>
    private static Task<Gateway?>? _discovery;
    private static Gateway? _last;            // most recently found gateway, reused after discovery completes
    /// <summary>
    /// Tick count taken when the current discovery started, used for the ten-minute staleness
    /// check.
    /// </summary>
    private static long _discoveredAt;
    private static readonly object Gate = new();
    public static void Prepare()
    {
        if (!Enabled) return;
        lock (Gate)
        {
            // Re-run discovery once it's gone stale (router may have been replaced since launch).
            if (_discovery is not null && (!_discovery.IsCompleted || Environment.TickCount64 - _discoveredAt < 10 * 60_000)) return;
            // For example, a run started at tick 0 that has completed is replaced by the first
            // Prepare call at or after tick 600000; a run that is still going is never replaced.
            _discoveredAt = Environment.TickCount64;
            // _last is overwritten only when a run finishes, so callers keep the previous gateway
            // (or null) while a rediscovery is in flight. A run that finds nothing sets it to
            // null.
            _discovery = Task.Run(async () => _last = await DiscoverAsync().ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Requests a mapping of the given internal port. Returns the external endpoint, or null when the router
    /// is unreachable, has no mapping service or refuses.
    /// </summary>
    public static async Task<IPEndPoint?> MapAsync(Proto proto, int internalPort, TimeSpan lifetime, CancellationToken ct,
        bool allowPermanent = false, int previousExternal = 0)
    {
        if (!Enabled || internalPort <= 0) return null;
        Prepare();
        // The cached gateway is used even when stale. Only when nothing is cached does the call
        // wait on the discovery task, and any failure or cancellation of that wait ends in null.
        var g = _last;
        if (g is null)
        {
            try { g = await _discovery!.WaitAsync(ct).ConfigureAwait(false); }
            catch { return null; }
        }
        if (g is null) return null;

        try
        {
            if (g.NatPmp)
            {
                // The lifetime is truncated to whole seconds. A successful result is recorded as
                // PMP-made under its external port, so UnmapAsync later sends a PMP delete for it.
                var ep = await NatPmpMapAsync(g, proto, internalPort, (int)lifetime.TotalSeconds, ct).ConfigureAwait(false);
                if (ep is not null) { ViaPmp[(proto, ep.Port)] = true; return ep; }
            }
            // UPnP needs both a control URL and a known external address, because the returned
            // endpoint is built from g.External.
            if (g.UpnpControl is not null && g.External is not null)
            {
                // Prefer the external port we already advertised, then the internal port, then random high ports.
                var candidates = new List<int>(4);
                if (previousExternal > 0) candidates.Add(previousExternal);
                candidates.Add(internalPort);
                // Next(40000) yields 0..39999, so random candidates fall in 20000..59999. Distinct
                // drops repeats: previousExternal 5000 with internalPort 5000 tries 5000 once,
                // then the two random ports.
                candidates.Add(20000 + Random.Shared.Next(40000));
                candidates.Add(20000 + Random.Shared.Next(40000));
                foreach (var ext in candidates.Distinct())
                {
                    // An exception from the HTTP call leaves this loop and reaches the logging
                    // handler below, so the remaining candidates are not tried.
                    if (await UpnpAddAsync(g, proto, ext, internalPort, (int)lifetime.TotalSeconds, allowPermanent, ct).ConfigureAwait(false))
                    { ViaPmp[(proto, ext)] = false; return new IPEndPoint(g.External, ext); }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Log?.Invoke($"port mapping failed: {ex.Message}"); }
        return null;
    }

    public static async Task UnmapAsync(Proto proto, int internalPort, IPEndPoint external)
    {
        var g = _last;
        if (g is null) return;
        try
        {
            // The whole removal is capped at two seconds, and any error is ignored.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // A recorded entry decides the protocol and is removed. With no record, the gateway's
            // NAT-PMP support decides. The PMP path deletes by sending a lifetime of zero for the
            // internal port.
            if ((ViaPmp.TryRemove((proto, external.Port), out var viaPmp) ? viaPmp : g.NatPmp))
                await NatPmpMapAsync(g, proto, internalPort, 0, cts.Token).ConfigureAwait(false);
            else if (g.UpnpControl is not null)
                await SoapAsync(g, "DeletePortMapping",
                    $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{external.Port}</NewExternalPort><NewProtocol>{ProtoName(proto)}</NewProtocol>",
                    cts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>True when the mapping for this external port was obtained over PCP/NAT-PMP (and needs a PMP unmap).</summary>
    public static bool MadeByPmp(Proto proto, int externalPort) => ViaPmp.TryGetValue((proto, externalPort), out var v) && v;

    /// <summary>
    /// Protocol names in the upper-case form placed into the SOAP arguments.
    /// </summary>
    private static string ProtoName(Proto p) => p == Proto.Tcp ? "TCP" : "UDP";

    // ---------------------------------------------------------------- discovery

    private static async Task<Gateway?> DiscoverAsync()
    {
        try
        {
            var (router, local) = DefaultGateway();
            if (router is null || local is null) return null;
            var g = new Gateway { Router = router, Local = local };
            // The four-second token bounds both probes together, including their retries and the
            // UPnP description and SOAP calls.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)); // never let discovery stall
            try
            {
                // Both probes fill the same Gateway in parallel. An exception from either is
                // ignored, so whatever the other found still counts.
                await Task.WhenAll(NatPmpExternalAsync(g, cts.Token), UpnpFindAsync(g, cts.Token))
                    .ConfigureAwait(false);
            }
            catch { }
            // Discovery yields null unless at least one service answered. The log labels it
            // NAT-PMP whenever that is available, even if UPnP was found too.
            if (!g.NatPmp && g.UpnpControl is null) return null;
            Log?.Invoke($"router port mapping available ({(g.NatPmp ? "NAT-PMP" : "UPnP")}) · public address {g.External}");
            // A gateway reporting a private/CGNAT external address means there's another NAT upstream; mapping can't help.
            if (g.External is not null && IsPrivate(g.External)) { Log?.Invoke("router is behind another NAT: port mapping not used"); return null; }
            return g;
        }
        catch { return null; }
    }

    /// <summary>Picks the first up interface that actually has an IPv4 gateway (so VPN/WSL virtual adapters are skipped).</summary>
    private static (IPAddress? router, IPAddress? local) DefaultGateway()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties props;
            try { props = ni.GetIPProperties(); } catch { continue; }
            var gw = props.GatewayAddresses.Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gw is null) continue;
            // Bind to the address that's actually on the gateway's subnet.
            var local = props.UnicastAddresses.Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && SameSubnet(a, gw, props));
            // An interface whose gateway has no local IPv4 address on the same subnet is skipped,
            // and the search moves on to the next interface.
            if (local is not null) return (gw, local);
        }
        return (null, null);
    }

    private static bool SameSubnet(IPAddress a, IPAddress gw, IPInterfaceProperties props)
    {
        var mask = props.UnicastAddresses.FirstOrDefault(x => x.Address.Equals(a))?.IPv4Mask;
        if (mask is null) return true;
        var ab = a.GetAddressBytes(); var mb = mask.GetAddressBytes(); var gb = gw.GetAddressBytes();
        for (int i = 0; i < 4; i++) if ((ab[i] & mb[i]) != (gb[i] & mb[i])) return false;
        return true;
    }

    private static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && (b[1] & 0xf0) == 16) || (b[0] == 192 && b[1] == 168) ||
               (b[0] == 100 && (b[1] & 0xc0) == 64) || b[0] == 127 || (b[0] == 169 && b[1] == 254);
    }

    // ---------------------------------------------------------------- NAT-PMP / PCP

    /// <summary>Sends a NAT-PMP request and waits for the matching response (RFC 6886 §3.2/§3.3).</summary>
    private static async Task<byte[]?> NatPmpRequestAsync(Gateway g, byte[] req, int expectOp, CancellationToken ct)
    {
        // The socket is bound to the local address found on the gateway's subnet; 5351 is the
        // NAT-PMP server port.
        using var udp = new UdpClient(new IPEndPoint(g.Local, 0));
        var to = new IPEndPoint(g.Router, 5351);
        // Three attempts with per-attempt waits of 250, 500 and 1000 ms; the wait doubles after
        // each timeout.
        int wait = 250;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            await udp.SendAsync(req, to, ct).ConfigureAwait(false);
            using var rcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            rcts.CancelAfter(wait);
            try
            {
                while (true)
                {
                    var res = await udp.ReceiveAsync(rcts.Token).ConfigureAwait(false);
                    var b = res.Buffer;
                    // Replies from other hosts, shorter than 8 bytes, with a non-zero version or
                    // with an opcode other than 128 plus the request opcode are skipped, and
                    // listening continues within the same attempt.
                    if (!res.RemoteEndPoint.Address.Equals(g.Router) || b.Length < 8 || b[0] != 0 || b[1] != 128 + expectOp) continue;
                    // Bytes 2–3 carry the result code. A non-zero code returns null immediately,
                    // with no retry.
                    return BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(2)) == 0 ? b : null; // 0 = success
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* per-attempt timeout: retry */ }
            catch (SocketException) { return null; }
            // This is reached only after a per-attempt timeout. Cancellation of the caller's token
            // escapes, and a socket error returns null.
            wait *= 2;
        }
        return null;
    }

    private static async Task NatPmpExternalAsync(Gateway g, CancellationToken ct)
    {
        // Opcode 0 asks for the external address, and the reply carries it as IPv4 in bytes 8–11.
        var resp = await NatPmpRequestAsync(g, new byte[] { 0, 0 }, 0, ct).ConfigureAwait(false);
        if (resp is null || resp.Length < 12) return;
        // Any successful reply of at least 12 bytes marks NAT-PMP as usable for mapping.
        g.NatPmp = true;
        g.External ??= new IPAddress(resp.AsSpan(8, 4));
    }

    private static async Task<IPEndPoint?> NatPmpMapAsync(Gateway g, Proto proto, int internalPort, int lifetimeSec, CancellationToken ct)
    {
        var req = new byte[12];
        // Opcode 1 requests UDP and 2 requests TCP. Byte 0 (version) and bytes 2–3 (reserved) stay
        // zero.
        req[1] = (byte)(proto == Proto.Udp ? 1 : 2);
        BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(4), (ushort)internalPort);
        // A lifetime of zero makes the request a deletion, so the suggested external port is zero
        // as well.
        BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(6), (ushort)(lifetimeSec > 0 ? internalPort : 0)); // suggested external port
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(8), (uint)Math.Max(0, lifetimeSec));
        var resp = await NatPmpRequestAsync(g, req, req[1], ct).ConfigureAwait(false);
        // A deletion always yields null even when it succeeds, as does any reply when no external
        // address is known.
        if (resp is null || resp.Length < 16 || lifetimeSec == 0 || g.External is null) return null;
        // Bytes 10–11 carry the port the router actually granted, which may differ from the
        // suggestion; a request for 5000 could come back as 5001.
        int mapped = BinaryPrimitives.ReadUInt16BigEndian(resp.AsSpan(10));
        return mapped > 0 ? new IPEndPoint(g.External, mapped) : null;
    }

    // ---------------------------------------------------------------- UPnP-IGD

    private static readonly string[] ServiceTypes =
    { "urn:schemas-upnp-org:service:WANIPConnection:2", "urn:schemas-upnp-org:service:WANIPConnection:1", "urn:schemas-upnp-org:service:WANPPPConnection:1" };

    private static async Task UpnpFindAsync(Gateway g, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(g.Local, 0));
        var target = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        // Both IGD versions are searched. Every M-SEARCH is sent before any listening begins, and
        // a socket error while sending abandons the UPnP search.
        string[] searchTypes = { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", "urn:schemas-upnp-org:device:InternetGatewayDevice:2" };
        foreach (var st in searchTypes)
        {
            var msg = Encoding.ASCII.GetBytes($"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: {st}\r\n\r\n");
            try
            {
                await udp.SendAsync(msg, target, ct).ConfigureAwait(false);
            }
            catch (SocketException) { return; }
        }

        var locations = new HashSet<string>();
        using var rcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Replies are collected for at most 2.5 s, or less if the outer discovery token fires
        // first. The loop ends as soon as a description supplies a control URL.
        rcts.CancelAfter(2500);
        try
        {
            while (g.UpnpControl is null)
            {
                var res = await udp.ReceiveAsync(rcts.Token).ConfigureAwait(false);
                // Only trust SSDP answers from the gateway's own address; the fetch of the device description then proves the router serves the service.
                if (!res.RemoteEndPoint.Address.Equals(g.Router)) continue;
                var text = Encoding.ASCII.GetString(res.Buffer);
                // [9..] removes the nine characters of the "LOCATION:" prefix, leaving the URL.
                var loc = text.Split("\r\n").FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))?[9..].Trim();
                // Each distinct location is fetched only once, even if the router answers both
                // searches.
                if (string.IsNullOrEmpty(loc) || !locations.Add(loc)) continue;
                if (!Uri.TryCreate(loc, UriKind.Absolute, out var u)) continue;
                if (!IPAddress.TryParse(u.Host, out var host) || !host.Equals(g.Router)) continue;   // same rule for the description fetch
                await ReadDescriptionAsync(g, u, rcts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }

        // The external address is requested over SOAP only while the NAT-PMP probe has not
        // supplied one, and only an IPv4 answer is accepted.
        if (g.UpnpControl is not null && g.External is null)
        {
            try
            {
                var doc = await SoapAsync(g, "GetExternalIPAddress", "", ct).ConfigureAwait(false);
                var str = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value;
                if (IPAddress.TryParse(str, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork) g.External = ip;
            }
            catch { }
        }
    }

    private static async Task ReadDescriptionAsync(Gateway g, Uri location, CancellationToken ct)
    {
        try
        {
            var xml = await Http.GetStringAsync(location, ct).ConfigureAwait(false);
            // Descriptions longer than 200000 characters are ignored.
            if (xml.Length > 200_000) return;
            var doc = XDocument.Parse(xml);
            // Service types are tried in array order, so WANIPConnection:2 is preferred over :1,
            // then WANPPPConnection:1. The first one whose control URL is on the gateway wins.
            foreach (var type in ServiceTypes)
            {
                var svc = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "service" &&
                    e.Elements().Any(c => c.Name.LocalName == "serviceType" && c.Value.Trim() == type));
                var control = svc?.Elements().FirstOrDefault(c => c.Name.LocalName == "controlURL")?.Value.Trim();
                if (string.IsNullOrEmpty(control)) continue;
                var u = new Uri(location, control);
                if (!IPAddress.TryParse(u.Host, out var host) || !host.Equals(g.Router)) continue;   // never POST to an off-gateway host
                g.UpnpControl = u; g.UpnpService = type;
                return;
            }
        }
        catch { }
    }

    /// <summary>AddPortMapping with lifetime first; if the gateway refuses lifetimes (some ISP gateways) it's retried once as a permanent mapping when allowed.</summary>
    private static async Task<bool> UpnpAddAsync(Gateway g, Proto proto, int external, int internalPort, int lifetimeSec, bool allowPermanent, CancellationToken ct)
    {
        string args = $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{external}</NewExternalPort><NewProtocol>{ProtoName(proto)}</NewProtocol>" +
            $"<NewInternalPort>{internalPort}</NewInternalPort><NewInternalClient>{g.Local}</NewInternalClient><NewEnabled>1</NewEnabled>" +
            $"<NewPortMappingDescription>TaltaVo</NewPortMappingDescription><NewLeaseDuration>{lifetimeSec}</NewLeaseDuration>";
        // A non-null document means a 2xx status and a parseable XML body.
        if (await SoapAsync(g, "AddPortMapping", args, ct).ConfigureAwait(false) is not null) return true;
        if (!allowPermanent) return false;
        // The retry differs from the first request only in its lease duration of 0.
        args = args.Replace($"<NewLeaseDuration>{lifetimeSec}</NewLeaseDuration>", "<NewLeaseDuration>0</NewLeaseDuration>");
        return await SoapAsync(g, "AddPortMapping", args, ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// The proxy is disabled so requests go straight to the LAN router. Connecting is limited to 3
    /// s and a whole request to 5 s.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(3), UseProxy = false })
    { DefaultRequestHeaders = { { "User-Agent", "TaltaVo" } }, Timeout = TimeSpan.FromSeconds(5) };

    private static async Task<XDocument?> SoapAsync(Gateway g, string action, string args, CancellationToken ct)
    {
        // Arguments are inserted verbatim, so callers pass ready-formed XML elements. The service
        // type also serves as the namespace of the action element.
        var body = $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            $"<s:Body><u:{action} xmlns:u=\"{g.UpnpService}\">{args}</u:{action}></s:Body></s:Envelope>";
        using var req = new HttpRequestMessage(HttpMethod.Post, g.UpnpControl)
        {
            Content = new StringContent(body, Encoding.UTF8, "text/xml"),
        };
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{g.UpnpService}#{action}\"");   // routers are picky about the exact quoting
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        // A non-success status returns null, while network errors and timeouts from SendAsync
        // propagate to the caller.
        if (!resp.IsSuccessStatusCode) return null;
        var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Bodies of 100000 characters or more, and bodies that fail to parse, return null.
        try { return s.Length < 100_000 ? XDocument.Parse(s) : null; } catch { return null; }
    }
}
