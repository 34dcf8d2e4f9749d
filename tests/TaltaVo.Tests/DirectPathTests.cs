using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TaltaVo.Services;

namespace TaltaVo.Tests;

public class DirectPathTests
{
    /// <summary>
    /// A fresh random 32-byte key is made for each run.
    /// </summary>
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The sockets bind to any address, so peers are addressed through loopback on the bound port.
    /// </summary>
    static IPEndPoint At(UdpClient s) => new(IPAddress.Loopback, ((IPEndPoint)s.Client.LocalEndPoint!).Port);

    static async Task<byte[]> ReadExactly(Stream s, int count)
    {
        var got = new byte[count];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await s.ReadExactlyAsync(got, cts.Token);
        return got;
    }

    [Fact]
    public async Task UdpPathCarriesBytesInOrderBothWaysAcrossADroppedDatagram()
    {
        // A relays between the two ends and drops the first data datagram from the viewer.
        using var toHost = UdpPunch.OpenSocket();
        using var toViewer = UdpPunch.OpenSocket();
        var host = UdpPunch.OpenSocket();
        var viewer = UdpPunch.OpenSocket();
        // This is set once by the first dropped datagram and read at the end.
        var dropped = 0;
        using var stop = new CancellationTokenSource();
        async Task Relay(UdpClient from, UdpClient via, IPEndPoint to, bool drop)
        {
            try
            {
                while (true)
                {
                    var r = await from.ReceiveAsync(stop.Token);
                    // Only datagrams over 200 bytes count as data, so small control datagrams
                    // always pass. CompareExchange drops exactly one.
                    if (drop && r.Buffer.Length > 200 && Interlocked.CompareExchange(ref dropped, 1, 0) == 0) continue;
                    await via.SendAsync(r.Buffer, to, stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        }
        // The viewer talks to toHost, whose traffic reaches the host from toViewer; the reverse
        // path mirrors it.
        var relays = Task.WhenAll(Relay(toHost, toViewer, At(host), drop: true), Relay(toViewer, toHost, At(viewer), drop: false));

        var (v, vHow) = Assert.NotNull(await DirectPath.OpenAsync(viewer, At(toHost), Key, quic: false, host: false, null, default));
        var (h, _) = Assert.NotNull(await DirectPath.OpenAsync(host, At(toViewer), Key, quic: false, host: true, null, default));
        // With quic: false, the path is reported as "UDP".
        Assert.Equal("UDP", vHow);
        // 20 000 bytes span many datagrams, so the dropped one must be resent for the reads to
        // match.
        var up = RandomNumberGenerator.GetBytes(20_000);
        var down = RandomNumberGenerator.GetBytes(20_000);
        await v.WriteAsync(up);
        await h.WriteAsync(down);

        Assert.Equal(up, await ReadExactly(h, up.Length));
        Assert.Equal(down, await ReadExactly(v, down.Length));
        Assert.Equal(1, dropped);
        v.Dispose();
        h.Dispose();
        // The relays leave their loops only through cancellation.
        stop.Cancel();
        await relays;
    }

    [Fact]
    public async Task DatagramsUnderAnotherKeyAreIgnored()
    {
        var a = UdpPunch.OpenSocket();
        var b = UdpPunch.OpenSocket();
        var c = UdpPunch.OpenSocket();
        using var sb = new ReliableUdpStream(b, At(a), Key);
        // A stray punch packet and a whole stream under another key reach b before the real peer starts.
        await c.SendAsync("HLXP0123456789abcdef"u8.ToArray(), At(b));
        // A whole stream under another key reaches b before the real peer.
        using var sc = new ReliableUdpStream(c, At(b), RandomNumberGenerator.GetBytes(32));
        await sc.WriteAsync("forged"u8.ToArray());
        // This gives the stray datagrams time to arrive before the real stream starts.
        await Task.Delay(100);

        using var sa = new ReliableUdpStream(a, At(b), Key);
        await sa.WriteAsync("hello!"u8.ToArray());
        // b yields only the bytes sent under its own key.
        Assert.Equal("hello!"u8.ToArray(), await ReadExactly(sb, 6));
    }

    [Fact]
    public async Task DisposeEndsThePeersRead()
    {
        var a = UdpPunch.OpenSocket();
        var b = UdpPunch.OpenSocket();
        var sa = new ReliableUdpStream(a, At(b), Key);
        using var sb = new ReliableUdpStream(b, At(a), Key);
        await sa.WriteAsync(new byte[] { 7 });
        // Disposing right after a write must still deliver the pending byte.
        sa.Dispose();

        Assert.Equal(new byte[] { 7 }, await ReadExactly(sb, 1));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A read returning 0 marks the end of the stream.
        Assert.Equal(0, await sb.ReadAsync(new byte[1], cts.Token));
    }
}
