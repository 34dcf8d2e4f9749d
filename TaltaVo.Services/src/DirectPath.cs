using System.Net;
using System.Net.Sockets;

namespace TaltaVo.Services;

/// <summary>
/// The direct leg, once the punch has found a peer. Direct QUIC is used where both ends
/// have agreed to it and the machine supports it. Otherwise, or when QUIC does not come
/// through, the session's message stream runs as the reliable UDP stream over the hole.
/// </summary>
public static class DirectPath
{
    /// <summary>
    /// Takes the established datagram socket into a stream. Direct QUIC is used where it
    /// was agreed and is supported, and the reliable stream over the hole otherwise. The
    /// caller has put the key exchange on the socket already. Whichever way this goes gets
    /// sole use of the socket afterwards.
    /// </summary>
    /// <param name="socket">The socket the punch ran on, exclusively owned.</param>
    /// <param name="peer">Where the peer answered from.</param>
    /// <param name="key">The key both ends share.</param>
    /// <param name="quic">Whether QUIC has been agreed between the ends.</param>
    /// <param name="host">The end that opened the session — the picture's source, which is the QUIC server.</param>
    /// <param name="log">Optional — says what is being attempted and why.</param>
    /// <returns>The live stream, and how it ended up being used, or <c>null</c> when the
    /// renewed punch for the UDP path found no peer.</returns>
    public static async Task<(Stream Stream, string How)?> OpenAsync(UdpClient socket, IPEndPoint peer,
        byte[] key, bool quic, bool host, Action<string>? log, CancellationToken ct)
    {
        // QUIC needs the port to itself, so the punch's socket is closed first. If QUIC
        // does not come through, the port is reopened and the hole is punched again for
        // the UDP path.
        if (quic && QuicDirect.Supported)
        {
            // The port is read before disposal, since the endpoint cannot be read from a disposed
            // socket, and the same port keeps the punched hole usable.
            var port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
            socket.Dispose();
            try
            {
                // The host gets half a second more than the viewer, so its listener stays up
                // through the viewer's whole retry window.
                Stream? q = host
                    ? await QuicDirect.AcceptAsync(port, peer, key, timeout: TimeSpan.FromSeconds(4.5), ct).ConfigureAwait(false)
                    : await QuicDirect.ConnectAsync(port, peer, key, timeout: TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
                // A null result means QUIC is unsupported here, so control falls through to the
                // UDP path.
                if (q is not null) return (q, "QUIC");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller is passed on; only a timeout or failure falls back to
                // UDP.
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Direct (QUIC) did not connect ({ex.Message}) — using the UDP path");
            }

            // The port was released for QUIC, so it is reopened and punched again before the
            // reliable stream can use it.
            socket = UdpPunch.OpenSocket(port);
            // On failure the new socket is disposed here, because nothing else owns it yet.
            try { peer = (await UdpPunch.PunchAsync(socket, new[] { peer.ToString() }, key, ct).ConfigureAwait(false))!; }
            catch { socket.Dispose(); throw; }
            // No peer answered the renewed punch, so the caller gets null rather than a stream.
            if (peer is null) { socket.Dispose(); return null; }
        }

        // Reached directly when QUIC was not agreed or not supported; the original socket and peer
        // are used unchanged.
        return (new ReliableUdpStream(socket, peer, key), "UDP");
    }
}
