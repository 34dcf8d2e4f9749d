using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

/// <summary>
/// UDP endpoint discovery and hole punching.
///
/// One socket asks the relay what address it sees us arrive from, greets a
/// peer, and carries the traffic afterwards. The port has to stay put across
/// those: over UDP the NAT's mapping belongs to the socket.
///
/// The exchange:
///   1. The relay echoes our public ip:port, up to 3 tries.
///   2. Both sides blast HLXP and HLXQ, each followed by a proof derived from
///      the shared key, at every candidate of the peer.
///   3. A side that hears a punch answers HLXK to the address that reached it;
///      a side that hears HLXK answers it too and takes that address.
/// </summary>
public static class UdpPunch
{
    /// <summary>Open a socket bound to all interfaces on an OS-chosen port.</summary>
    public static UdpClient OpenSocket(int port = 0)
    {
        var s = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        if (OperatingSystem.IsWindows())
        {
            // Don't let an ICMP port-unreachable surface as a connection reset.
            try { s.Client.IOControl(-1744830452, new byte[4], null); } catch { }
        }
        // Larger buffers so a burst of datagrams isn't dropped while the
        // receive loop catches up.
        try { s.Client.ReceiveBufferSize = 4 << 20; s.Client.SendBufferSize = 4 << 20; } catch { }
        return s;
    }

    /// <summary>Learn this socket's public endpoint by asking the relay to
    /// echo it, up to three tries of 700 ms each. Returns null when the relay
    /// can't be resolved or never answers.</summary>
    public static async Task<IPEndPoint?> DiscoverAsync(UdpClient s, string relayHost, int relayPort, CancellationToken ct)
    {
        IPAddress relay;
        if (IPAddress.TryParse(relayHost, out var literal))
            relay = literal;
        else
        {
            var addrs = await Dns.GetHostAddressesAsync(relayHost, ct).ConfigureAwait(false);
            // Only an IPv4 address is used; a host resolving only to IPv6 yields null.
            var ipv4Addr = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4Addr == null) return null;
            relay = ipv4Addr;
        }

        var relayEp = new IPEndPoint(relay, relayPort);
        var nonce = RandomNumberGenerator.GetBytes(16);
        var (text, binary) = UdpEcho.Requests(nonce);
        IPEndPoint? learned = null;
        // Up to three rounds, each resending both request forms and waiting 700 ms; replies that
        // don't match the nonce are skipped.
        for (int round = 0; round < 3 && learned == null; round++)
        {
            await s.SendAsync(binary, relayEp, ct).ConfigureAwait(false);
            await s.SendAsync(text, relayEp, ct).ConfigureAwait(false);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(700);
            try
            {
                while (true)
                {
                    var received = await s.ReceiveAsync(cts.Token).ConfigureAwait(false);
                    if (UdpEcho.Parse(received.Buffer, nonce) is { } parsed)
                    {
                        learned = parsed;
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        return learned;
    }

    private static readonly byte[] Punch = "HLXP"u8.ToArray();
    private static readonly byte[] PunchConfirming = "HLXQ"u8.ToArray();
    private static readonly byte[] PunchAck = "HLXK"u8.ToArray();

    /// <summary>Probable endpoints for this socket: the learned public
    /// endpoint first, then the local addresses on the socket's port. At most
    /// ten, without duplicates.</summary>
    public static List<string> Candidates(UdpClient s, IPEndPoint? publicEndPoint)
    {
        var port = ((IPEndPoint)s.Client.LocalEndPoint!).Port;
        var list = new List<string>();
        if (publicEndPoint != null) list.Add(publicEndPoint.ToString());
        foreach (var addr in LocalIdentity.LocalAddresses().Distinct())
            list.Add($"{addr}:{port}");
        // The public endpoint stays first; duplicates are dropped before the cap of ten.
        return [.. list.Distinct().Take(10)];
    }

    /// <summary>Punch socket <paramref name="s"/> through to whichever of the
    /// candidates answers. Returns the peer's endpoint that acknowledged us,
    /// the first one that punched us when no acknowledgement came, or null
    /// when nothing answered (or the peer confirmed us but its acknowledgement
    /// never arrived). The exchange gives up after five seconds.</summary>
    public static async Task<IPEndPoint?> PunchAsync(UdpClient s, IEnumerable<string> peerCandidates, byte[] key,
        CancellationToken ct)
    {
        // Keeps at most ten parseable candidates that match the socket's address family and have a
        // nonzero port; with none, there is nothing to punch.
        var targets = peerCandidates
            .Select(c => IPEndPoint.TryParse(c, out var e) ? e : null)
            .Where(e => e != null && e.AddressFamily == s.Client.AddressFamily && e.Port > 0)
            .Select(e => e!)
            .Distinct()
            .Take(10)
            .ToList();
        if (targets.Count == 0) return null;

        // Both sides derive the same 16-byte proof from the shared key, so only a peer holding the
        // key produces packets that pass the check below.
        var proof = HMACSHA256.HashData(key, "hlx-punch"u8)[..16];
        var punch = Punch.Concat(proof).ToArray();            // HLXP + proof
        var punchQ = PunchConfirming.Concat(proof).ToArray(); // HLXQ + proof
        var myAck = PunchAck.Concat(proof).ToArray();         // HLXK + proof

        var confirming = false;  // the peer sent HLXQ: it has heard us
        IPEndPoint? hit = null;
        long hitAt = 0;  // 0 = nothing answered yet
        var startedAt = Environment.TickCount64;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(5000);

        var blast = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    IPEndPoint[] snapshot;
                    // A snapshot is taken so the receive loop can add targets while sends are in
                    // flight.
                    lock (targets) snapshot = targets.ToArray();
                    foreach (var t in snapshot)
                    {
                        try
                        {
                            await s.SendAsync(punch, t, cts.Token).ConfigureAwait(false);
                            await s.SendAsync(punchQ, t, cts.Token).ConfigureAwait(false);
                        }
                        catch (SocketException) { }
                    }
                    await Task.Delay(80, cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        });

        try
        {
            while (true)
            {
                var received = await s.ReceiveAsync(cts.Token).ConfigureAwait(false);
                var packet = received.Buffer;
                // Every valid packet is exactly a 4-byte tag plus the 16-byte proof; anything
                // else, including the relay's echoes, is ignored.
                if (packet.Length != 20 || !packet.AsSpan(4).SequenceEqual(proof)) continue;

                var isConfirming = packet.AsSpan(0, 4).SequenceEqual(PunchConfirming);
                if (isConfirming || packet.AsSpan(0, 4).SequenceEqual(Punch))
                {
                    if (isConfirming && !confirming)
                    {
                        confirming = true;
                        // The first HLXQ means the peer has heard us, so the deadline is reset to
                        // what remains of the five seconds, but never below 500 ms, to wait for
                        // its HLXK. After 4.8 s this gives 500 ms.
                        cts.CancelAfter(Math.Max(500, 5000 - (int)(Environment.TickCount64 - startedAt)));
                    }
                    // Each acknowledgement is sent three times because single datagrams can be
                    // lost; send errors are ignored.
                    for (int i = 0; i < 3; i++)
                    {
                        try { await s.SendAsync(myAck, received.RemoteEndPoint, ct).ConfigureAwait(false); }
                        catch (SocketException) { }
                    }
                    hit ??= received.RemoteEndPoint;
                    // Adding the address that reached us lets the blast loop punch back along the
                    // path that works; the lock guards against the blast task copying the list.
                    lock (targets)
                    {
                        if (!targets.Contains(received.RemoteEndPoint)) targets.Add(received.RemoteEndPoint);
                    }
                    if (hitAt == 0)
                    {
                        hitAt = Environment.TickCount64;
                        // Having heard a punch but no confirmation, give the peer 1.5 s more to
                        // acknowledge before settling for the address that punched us.
                        if (!confirming) cts.CancelAfter(1500);
                    }
                    continue;
                }

                if (packet.AsSpan(0, 4).SequenceEqual(PunchAck))
                {
                    for (int i = 0; i < 3; i++)
                    {
                        try { await s.SendAsync(myAck, received.RemoteEndPoint, ct).ConfigureAwait(false); }
                        catch (SocketException) { }
                    }
                    // An HLXK proves two-way reachability, so that address is taken at once after
                    // acknowledging it back.
                    return received.RemoteEndPoint;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // When the peer confirmed us but no HLXK arrived, return null instead of the punch
            // address; otherwise return the first punching address, or null if none.
            return confirming ? null : hit;
        }
        finally
        {
            cts.Cancel();
            // Waits for the blast task to end so no sends on the socket outlive this call.
            try { await blast.ConfigureAwait(false); } catch { }
        }
    }
}
