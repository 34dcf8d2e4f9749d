using System.Net;
using System.Net.Sockets;
using TaltaVo.Services;

namespace TaltaVo.Tests;

/// <summary>
/// Tests in this collection share one data folder and run one at a time.
/// </summary>
[Collection("data dir")]
public class FoundationTests(DataDirFixture data)
{
    [Fact]
    public void IdentityIsMadeOnceKeptAndFormatted()
    {
        var first = LocalIdentity.Load();
        // Nine digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{8}$", first.TaltaVoId);
        Assert.True(File.Exists(Path.Combine(data.Dir, "identity.json")));
        var again = LocalIdentity.Load();
        Assert.Equal((first.TaltaVoId, first.DeviceId), (again.TaltaVoId, again.DeviceId));
        // Formatted as three groups of three, separated by spaces.
        Assert.Equal($"{first.TaltaVoId[..3]} {first.TaltaVoId[3..6]} {first.TaltaVoId[6..]}", LocalIdentity.Formatted(first.TaltaVoId));

        // The new id is saved, so the next Load sees it.
        again.RegenerateId();
        Assert.NotEqual(first.TaltaVoId, LocalIdentity.Load().TaltaVoId);
    }

    [Fact]
    public async Task ViewerAndHostFinishTheHandshakeAndTheViewerGetsTheHostKey()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The accept runs in the background because the handshake needs both ends at once.
        var hostSide = Task.Run(async () =>
        {
            var tcp = await listener.AcceptTcpClientAsync();
            return await SessionCrypto.HostAsync(tcp.GetStream(), default);
        });
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var (secure, hostKey) = await SessionCrypto.ViewerAsync(client.GetStream(), default, filesOnly: true);
        var (hostStream, viewerKey, filesOnly) = await hostSide;

        // Both ends are this device here, so each sees the same device key.
        var mine = SessionCrypto.Fingerprint(SessionCrypto.DeviceCertificate());
        Assert.Equal(mine, hostKey);
        Assert.Equal(mine, viewerKey);
        // The viewer's filesOnly flag reaches the host.
        Assert.True(filesOnly);
        await secure.WriteAsync("ping"u8.ToArray());
        var buf = new byte[4];
        await hostStream.ReadExactlyAsync(buf);
        Assert.Equal("ping"u8.ToArray(), buf);
        secure.Dispose(); hostStream.Dispose();

        // The list is comma-separated; spaces and case are ignored.
        Assert.True(SessionCrypto.KeyMatches("AA, " + mine.ToLowerInvariant(), mine));
        Assert.False(SessionCrypto.KeyMatches("AA,BB", mine));
    }

    [Fact]
    public void LinksAreStashedTakenOnceAndParsed()
    {
        // Take returns a stashed link once, then null.
        Links.Stash("taltavo:123456789");
        Assert.Equal("taltavo:123456789", Links.Take());
        Assert.Null(Links.Take());

        // Spaces inside the id are dropped.
        Assert.Equal(new Links.Link("123456789", null), Links.Parse("taltavo:123 456 789"));
        // The password is percent-decoded.
        Assert.Equal(new Links.Link("123456789", "p w"), Links.Parse("taltavo://connect/123456789?password=p%20w"));
        Assert.Null(Links.Parse("taltavo:12345"));
        Assert.Null(Links.Parse("http://123456789"));
    }

    [Fact]
    public void NoticesReplaceByKeyAndTheThrottleHoldsARepeatBack()
    {
        var seen = new List<Notice?>();
        // Changed is static, so the handler is removed in the finally block.
        Notices.Changed += seen.Add;
        try
        {
            Notices.Post(new Notice { Key = "t-relay", Title = "down" });
            Notices.Post(new Notice { Key = "t-relay", Title = "down again" });
            Assert.Single(Notices.Current, n => n.Key == "t-relay");
            Assert.Equal("down again", Notices.Current.Single(n => n.Key == "t-relay").Title);

            // A post delayed by an hour does not replace the current notice yet.
            Notices.Post(new Notice { Key = "t-relay", Title = "held" }, after: TimeSpan.FromHours(1));
            Assert.Equal("down again", Notices.Current.Single(n => n.Key == "t-relay").Title);

            Notices.Resolve("t-relay");
            Assert.DoesNotContain(Notices.Current, n => n.Key == "t-relay");
            // Changed fires for the two posts and the resolve, not for the held post.
            Assert.Equal(3, seen.Count);
        }
        finally { Notices.Changed -= seen.Add; }
    }

    [Fact]
    public async Task ClipboardTextIsSentAgainOnceThePeerChangedTheClipboardInBetween()
    {
        var board = ClipboardSync.Backend ??= new StandInClipboard();
        using var sync = new ClipboardSync(true);
        using var sent = new System.Collections.Concurrent.BlockingCollection<string>();
        sync.LocalChanged += sent.Add;
        async Task<string?> Copy(string text)
        {
            await board.SetTextAsync(text);
            // Returns null when nothing is sent within 10 seconds.
            return sent.TryTake(out var got, TimeSpan.FromSeconds(10)) ? got : null;
        }
        // GUIDs keep the texts distinct from any earlier clipboard content.
        string a = "a " + Guid.NewGuid(), b = "b " + Guid.NewGuid();
        Assert.Equal(a, await Copy(a));
        sync.ApplyRemote(b);
        // The peer changed the clipboard since a was sent, so copying a again sends it again.
        Assert.Equal(a, await Copy(a));
        // b came from the peer, but a local copy since then makes it new again.
        Assert.Equal(b, await Copy(b));
    }

    [Fact]
    public async Task SafeLogsAFailureByLabelAndDoesNotThrow()
    {
        Safe.Invoke(() => throw new InvalidOperationException("boom-invoke"), "test invoke");
        await Safe.Guard(() => throw new InvalidOperationException("boom-guard"), "test guard");
        // All log files are joined. Each failure is logged as "label: ExceptionType: message".
        var log = string.Concat(Directory.GetFiles(HlxPaths.LogDir).Select(File.ReadAllText));
        Assert.Contains("test invoke: InvalidOperationException: boom-invoke", log);
        Assert.Contains("test guard: InvalidOperationException: boom-guard", log);
    }
}
