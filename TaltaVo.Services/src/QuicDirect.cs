using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

namespace TaltaVo.Services;

/// <summary>
/// The session's message stream carried over a direct QUIC connection on the punched port.
/// The host listens, the viewer connects, and a single bidirectional stream carries the
/// session.
/// </summary>
public static class QuicDirect
{
    private static readonly SslApplicationProtocol Alpn = new("hlx-direct/1");

    /// <summary>Whether the machine supports QUIC at all. Where it does not, the UDP path is taken.</summary>
    [SupportedOSPlatformGuard("windows")]
    [SupportedOSPlatformGuard("linux")]
    [SupportedOSPlatformGuard("macos")]
    public static bool Supported
    {
        get
        {
            // The support checks may throw where the native library is absent, and that counts as
            // unsupported.
            try { return DesktopOs && QuicListener.IsSupported && QuicConnection.IsSupported; } catch { return false; }
        }
    }

    /// <summary>Desktops only: Windows, Linux and macOS.</summary>
    [SupportedOSPlatformGuard("windows")]
    [SupportedOSPlatformGuard("linux")]
    [SupportedOSPlatformGuard("macos")]
    private static bool DesktopOs => OperatingSystem.IsWindows() || OperatingSystem.IsLinux()
                                                                 || OperatingSystem.IsMacOS();

    /// <summary>
    /// The certificate name, derived from the key both ends already share. The host's
    /// certificate carries it, and the viewer accepts only a certificate of that name.
    /// </summary>
    private static string CertName(byte[] key) =>
        "hlx-" + Convert.ToHexString(HMACSHA256.HashData(key, "hlx-quic-cn"u8)[..12]).ToLowerInvariant();

    /// <summary>
    /// The host's end. The peer's address is known from the key exchange on the punched
    /// socket, so each incoming connection is checked against it. Nothing else that finds
    /// the port open is admitted.
    /// </summary>
    /// <returns>The picture's stream, or <c>null</c> when QUIC is not supported. Throws
    /// when nobody connects within the timeout.</returns>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("linux")]
    [SupportedOSPlatform("macos")]
    public static async Task<Stream?> AcceptAsync(int localPort, IPEndPoint peer, byte[] key,
        TimeSpan timeout, CancellationToken ct)
    {
        if (!Supported) return null;

        // The certificate only has to outlive the handshake on the single connection accepted
        // below.
        using var cert = MakeCert(CertName(key));
        var server = new QuicServerConnectionOptions
        {
            DefaultStreamErrorCode = 1,
            DefaultCloseErrorCode = 0,
            MaxInboundBidirectionalStreams = 1,
            MaxInboundUnidirectionalStreams = 0,
            IdleTimeout = TimeSpan.FromSeconds(30),
            KeepAliveInterval = TimeSpan.FromSeconds(10),
            ServerAuthenticationOptions = new SslServerAuthenticationOptions
            {
                ApplicationProtocols = new List<SslApplicationProtocol> { Alpn },
                ServerCertificate = cert
            }
        };

        var expected = Normalize(peer);
        // The listener is disposed on return, after one connection; further arrivals are not
        // needed.
        await using var listener = await QuicListener.ListenAsync(new QuicListenerOptions
        {
            ListenEndPoint = new IPEndPoint(IPAddress.Any, localPort),
            ApplicationProtocols = new List<SslApplicationProtocol> { Alpn },
            ListenBacklog = 1,
            ConnectionOptionsCallback = (conn, _, _) =>
            {
                // Throwing here rejects the connection before the handshake, so only the punched
                // address and port get in.
                if (!Normalize(conn.RemoteEndPoint).Equals(expected))
                    throw new InvalidOperationException("not the punched peer");
                return ValueTask.FromResult(server);
            }
        }, ct).ConfigureAwait(false);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One timeout covers both accepting the connection and its first stream.
        cts.CancelAfter(timeout);
        var conn = await listener.AcceptConnectionAsync(cts.Token).ConfigureAwait(false);
        try
        {
            // The stream is only seen once the viewer writes to it, so the host waits here for the
            // first data.
            var stream = await conn.AcceptInboundStreamAsync(cts.Token).ConfigureAwait(false);
            return new QuicSessionStream(conn, stream);
        }
        catch
        {
            // The connection is disposed on failure because the caller receives nothing to close.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The viewer's end. It retries the handshake until the host's listener answers or the
    /// timeout runs out.
    /// </summary>
    /// <returns>The picture's stream, or <c>null</c> when QUIC is not supported. Throws a
    /// <see cref="TimeoutException"/> when nobody answers in time.</returns>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("linux")]
    [SupportedOSPlatform("macos")]
    public static async Task<Stream?> ConnectAsync(int localPort, IPEndPoint peer, byte[] key,
        TimeSpan timeout, CancellationToken ct)
    {
        if (!Supported) return null;

        var name = CertName(key);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        // The host closes the punch socket and then starts listening, so the first attempt is held
        // back briefly.
        await Task.Delay(250, cts.Token).ConfigureAwait(false); // let the host's listener come up first
        Exception? last = null;
        while (true)
        {
            QuicConnection? conn = null;
            try
            {
                // Binding the same local port keeps the viewer on the address the host expects and
                // on the punched hole.
                conn = await QuicConnection.ConnectAsync(new QuicClientConnectionOptions
                {
                    RemoteEndPoint = peer,
                    LocalEndPoint = new IPEndPoint(IPAddress.Any, localPort),
                    DefaultStreamErrorCode = 1,
                    DefaultCloseErrorCode = 0,
                    MaxInboundBidirectionalStreams = 0,
                    MaxInboundUnidirectionalStreams = 0,
                    IdleTimeout = TimeSpan.FromSeconds(30),
                    KeepAliveInterval = TimeSpan.FromSeconds(10),
                    ClientAuthenticationOptions = new SslClientAuthenticationOptions
                    {
                        ApplicationProtocols = new List<SslApplicationProtocol> { Alpn },
                        TargetHost = name,
                        RemoteCertificateValidationCallback = (_, cert, _, _) =>
                            cert is X509Certificate2 c && c.GetNameInfo(X509NameType.SimpleName, false) == name
                    }
                }, cts.Token).ConfigureAwait(false);

                var stream = await conn.OpenOutboundStreamAsync(QuicStreamType.Bidirectional,
                    cts.Token).ConfigureAwait(false);
                return new QuicSessionStream(conn, stream);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                if (conn is not null) await conn.DisposeAsync().ConfigureAwait(false);
                throw new TimeoutException("no QUIC answer", last);
            }
            catch (Exception ex) when (ex is QuicException or SocketException)
            {
                // Refusals while the host is not yet listening show up as these exceptions and are
                // retried every 300 ms. A timeout in the pause is not thrown here, where no catch
                // above sees it: the next attempt's cancellation becomes the TimeoutException.
                last = ex;
                if (conn is not null) await conn.DisposeAsync().ConfigureAwait(false);
                await Task.Delay(300, cts.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
            catch
            {
                if (conn is not null) await conn.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
    }

    /// <summary>The connection's address may arrive IPv4-mapped on a dual-stack socket, and the punch reports a plain IPv4 address. Both are brought to the same form before they are compared.</summary>
    private static IPEndPoint Normalize(IPEndPoint e) =>
        e.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(e.Address.MapToIPv4(), e.Port) : e;

    private static X509Certificate2 MakeCert(string name)
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + name, ec, HashAlgorithmName.SHA256);
        // The start is set five minutes back to tolerate clock skew; the certificate lives two
        // days.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(2));
        // The PFX round trip gives a certificate whose private key the TLS stack can use on every
        // platform.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
