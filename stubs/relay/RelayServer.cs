// Stands in for the TaltaVo rendezvous relay, the maker's own service, which cannot be had: a
// small working relay for one machine, speaking the protocol of RelayClient and the viewer's relay
// connect (TaltaVo.Core RelayProtocol over TLS, the UDP echo on the same port). It keeps no
// accounts or plans: it vouches for a viewer on the host's account when given the account
// stand-in's signing secret, and holds every viewer to the free plan.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Relay;

/// <summary>
/// Registers hosts by ID, passes a viewer's connect to the host as an offer and the host's answer
/// back as the result, joins the two attach connections of an accepted session and pipes their
/// bytes both ways; answers ping (also the probe), status and wake; echoes UDP addresses.
/// </summary>
public sealed class RelayServer(int port, X509Certificate2? certificate = null)
{
    sealed class Peer(MessageStream messages)
    {
        public readonly MessageStream Messages = messages;
        public string Id = "", DeviceId = "";
        /// <summary>The account token a host registered with, if signed in.</summary>
        public string? Account;

        /// <summary>A peer that has gone away just misses the message.</summary>
        public async Task SendAsync(ControlMessage m)
        {
            try { await RelayProtocol.SendAsync(Messages, m, CancellationToken.None); } catch { }
        }
    }

    /// <summary>An attach waiting for the other side of its session.</summary>
    sealed record Waiting(string Role, Stream Stream, Peer Peer, TaskCompletionSource Done);

    readonly X509Certificate2 _cert = certificate ?? MakeCertificate();
    readonly ConcurrentDictionary<string, Peer> _hosts = new();
    readonly ConcurrentDictionary<string, (Peer Viewer, Peer Host, string From)> _pending = new();
    /// <summary>The viewer control links of accepted sessions: the viewer's ID and the host's.</summary>
    readonly ConcurrentDictionary<Peer, (string Viewer, string Target)> _held = new();
    readonly ConcurrentDictionary<string, byte> _accepted = new();
    readonly ConcurrentDictionary<string, Waiting> _waiting = new();
    readonly ConcurrentDictionary<TcpClient, byte> _open = new();
    readonly CancellationTokenSource _cts = new();
    TcpListener? _tcp;
    UdpClient? _udp;

    public string Name { get; init; } = Dns.GetHostName();
    public Action<string>? Log { get; init; }
    /// <summary>The account stand-in's signing secret; without it no account token verifies.</summary>
    public string? AccountSecret { get; init; }
    /// <summary>The port asked for, or after Start the one bound (0 picks a free one).</summary>
    public int Port { get; private set; } = port;
    public string Fingerprint => RelayTls.Fingerprint(_cert);
    static readonly string Version = typeof(RelayServer).Assembly.GetName().Version?.ToString(3) ?? "";

    public void Start()
    {
        _tcp = new TcpListener(IPAddress.Any, Port);
        _tcp.Start();
        Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
        _ = AcceptAsync();
        _ = EchoAsync();
    }

    public void Stop()
    {
        _cts.Cancel();
        _tcp?.Stop();
        _udp?.Dispose();
        foreach (var c in _open.Keys) c.Dispose();
    }

    /// <summary>A self-signed certificate for the relay's TLS.</summary>
    public static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=TaltaVo relay stand-in", key, HashAlgorithmName.SHA256);
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }

    async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _tcp!.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = ServeAsync(tcp);
        }
    }

    async Task EchoAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var r = await _udp!.ReceiveAsync(_cts.Token);
                if (UdpEcho.Answer(r.Buffer, r.RemoteEndPoint) is { } reply) await _udp.SendAsync(reply, r.RemoteEndPoint, _cts.Token);
            }
            catch (SocketException) { } // an unreachable sender
            catch { return; }
        }
    }

    async Task ServeAsync(TcpClient tcp)
    {
        _open[tcp] = 0;
        Peer? me = null;
        try
        {
            using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _cert }, _cts.Token);
            // Unbuffered: after an attach the rest of the stream is the session's.
            me = new Peer(new MessageStream(tls, ownsStream: false));
            while (true)
            {
                var (type, payload) = await me.Messages.ReceiveAsync(_cts.Token);
                if (type != 10) continue;
                var m = RelayProtocol.Decode(payload.Span);
                if (m.T == RelayProtocol.Attach) { await PipeAsync(m, me, tls); return; }
                await HandleAsync(m, me);
            }
        }
        catch { }
        finally
        {
            if (me is { Id.Length: > 0 } && _hosts.TryRemove(new(me.Id, me))) Log?.Invoke($"{me.Id} gone");
            if (me is not null) _held.TryRemove(me, out _);
            foreach (var (sid, p) in _pending)
                if (p.Host == me && _pending.TryRemove(sid, out _)) await p.Viewer.SendAsync(Result(sid, "offline"));
            _open.TryRemove(tcp, out _);
            tcp.Dispose();
        }
    }

    static ControlMessage Result(string sessionId, string code) =>
        new() { T = RelayProtocol.Result, SessionId = sessionId, Ok = false, Code = code };

    AccountClaims? Claims(string? token) => token is null ? null : AccountToken.Verify(token, AccountToken.KeyFrom(AccountSecret));

    static bool SameAccount(AccountClaims? a, AccountClaims? b) =>
        a is not null && b is not null && (a.UserId == b.UserId || a.TeamId != Guid.Empty && a.TeamId == b.TeamId);

    Task HandleAsync(ControlMessage m, Peer me)
    {
        switch (m.T)
        {
            case RelayProtocol.Register:
            {
                var id = m.Id ?? "";
                // An ID held by another device gets a fresh one; the same device coming back keeps its own.
                while (id.Length != 9 || _hosts.TryGetValue(id, out var holder) && holder.DeviceId != (m.DeviceId ?? ""))
                    id = (RandomNumberGenerator.GetInt32(1, 10) * 100_000_000 + RandomNumberGenerator.GetInt32(100_000_000)).ToString();
                (me.Id, me.DeviceId, me.Account) = (id, m.DeviceId ?? "", m.Account);
                _hosts[id] = me;
                Log?.Invoke($"{id} registered ({m.Name})");
                return me.SendAsync(new() { T = RelayProtocol.Registered, Ok = true, Id = id, Online = _hosts.Count, RelayName = Name });
            }
            case RelayProtocol.Ping:
                return me.SendAsync(new() { T = RelayProtocol.Pong, Online = _hosts.Count, RelayName = Name, Version = Version });
            case RelayProtocol.Status:
                return me.SendAsync(new() { T = RelayProtocol.Presence, OnlineIds = (m.Ids ?? []).Where(_hosts.ContainsKey).ToList() });
            case RelayProtocol.Wake:
            {
                // The target is off: the other online hosts of the asker's account send the magic packet.
                var asker = Claims(m.Auth);
                var senders = _hosts.Values.Where(h => h.Id != m.Target && SameAccount(asker, Claims(h.Account))).ToList();
                foreach (var h in senders) _ = h.SendAsync(new() { T = RelayProtocol.Wake, From = m.Id, Macs = m.Macs });
                Log?.Invoke($"{m.Id} wakes {m.Target} through {senders.Count} host(s)");
                return me.SendAsync(new() { T = RelayProtocol.Wake, Ok = senders.Count > 0 });
            }
            case RelayProtocol.Connect:
            {
                var sid = Guid.NewGuid().ToString("N");
                Log?.Invoke($"{m.Id} asks for {m.Target}");
                if (!_hosts.TryGetValue(m.Target ?? "", out var host)) return me.SendAsync(Result(sid, "offline"));
                // Every viewer is on the free plan: so many sessions at once, each of so many minutes.
                var held = _held.Values.Where(h => h.Viewer == m.Id).Select(h => h.Target).ToList();
                if (held.Count >= Plans.FreeSessions)
                    return me.SendAsync(new()
                    {
                        T = RelayProtocol.Result, SessionId = sid, Ok = false, Code = "limit", Reason = "The free plan's sessions are all in use.",
                        Plan = Plans.Label(Plans.Personal), Max = Plans.FreeSessions, Paid = false, Holders = held,
                    });
                var viewer = Claims(m.Account);
                var trusted = SameAccount(viewer, Claims(host.Account));
                _pending[sid] = (me, host, m.Id ?? "");
                return host.SendAsync(new()
                {
                    T = RelayProtocol.Offer, SessionId = sid, From = m.Id, Name = m.Name, Nonce = m.Nonce, Proof = m.Proof, Key = m.Key,
                    Trusted = trusted ? true : null, AccountName = trusted && viewer!.Name.Length > 0 ? viewer.Name : null,
                    MaxMinutes = Plans.FreeSessionMinutes,
                });
            }
            case RelayProtocol.Answer:
            {
                // Only the host the offer went to answers it, once. An accept is marked before the
                // session leaves pending, so an attach waiting for it finds the session in one or the other.
                var sid = m.SessionId ?? "";
                if (!_pending.TryGetValue(sid, out var p) || p.Host != me) break;
                if (m.Accept == true) _accepted[sid] = 0;
                _pending.TryRemove(sid, out _);
                Log?.Invoke($"{me.Id} {(m.Accept == true ? "accepts" : "refuses")} session {sid}");
                if (m.Accept != true) return p.Viewer.SendAsync(Result(sid, m.Code ?? "denied"));
                _held[p.Viewer] = (p.From, me.Id);
                return p.Viewer.SendAsync(new() { T = RelayProtocol.Result, SessionId = sid, Ok = true, Df = m.Df });
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>The first attach of a session waits for the second, which pipes the two together.</summary>
    async Task PipeAsync(ControlMessage m, Peer me, Stream stream)
    {
        var sid = m.SessionId ?? "";
        // The host attaches right after its answer, on another connection: a session still
        // pending its answer gets a few seconds for it.
        for (var i = 0; i < 250 && !_accepted.ContainsKey(sid) && _pending.ContainsKey(sid); i++) await Task.Delay(20, _cts.Token);
        if (!_accepted.ContainsKey(sid))
        {
            await me.SendAsync(new() { T = RelayProtocol.Attached, Ok = false, Reason = "no such session" });
            return;
        }
        var mine = new Waiting(m.Role ?? "", stream, me, new(TaskCreationOptions.RunContinuationsAsynchronously));
        while (true)
        {
            if (_waiting.TryAdd(sid, mine))
            {
                await Task.WhenAny(mine.Done.Task, Task.Delay(60_000, _cts.Token));
                // Nobody came: give up the place, unless the other side took it just now.
                if (_waiting.TryRemove(new(sid, mine))) return;
                await mine.Done.Task;
                return;
            }
            if (!_waiting.TryRemove(sid, out var other)) continue;
            try
            {
                if (other.Role == mine.Role) return;
                _accepted.TryRemove(sid, out _);
                // Both hear "attached" before any byte of the other side reaches them.
                var attached = new ControlMessage { T = RelayProtocol.Attached, Ok = true, SessionId = sid };
                await other.Peer.SendAsync(attached);
                await me.SendAsync(attached);
                Log?.Invoke($"session {sid} joined");
                await Task.WhenAny(stream.CopyToAsync(other.Stream, _cts.Token), other.Stream.CopyToAsync(stream, _cts.Token));
            }
            catch { }
            finally { other.Done.TrySetResult(); }
            return;
        }
    }
}
