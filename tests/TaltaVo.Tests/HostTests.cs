using System.Security.Cryptography;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;
using TaltaVo.Services;
using TaltaVo.Services.Daemon;

namespace TaltaVo.Tests;

/// <summary>A ShareService on loopback with the stand-in screen, and ViewerClients against it.</summary>
[Collection("data dir")]
public class HostTests(DataDirFixture data)
{
    const string HostId = "111222333", ViewerId = "444555666";

    /// <summary>
    /// Waits at most ms for t, then throws TimeoutException; t itself is not cancelled and keeps
    /// running.
    /// </summary>
    static async Task<T> Within<T>(Task<T> t, int ms = 10000) =>
        await t.WaitAsync(TimeSpan.FromMilliseconds(ms));

    /// <summary>
    /// Polls every 20 ms. A condition that is already true returns at once, and one still false
    /// after ms throws TimeoutException.
    /// </summary>
    static async Task Until(Func<bool> what, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!what()) { if (DateTime.UtcNow > until) throw new TimeoutException(); await Task.Delay(20); }
    }

    /// <summary>The ticket a LAN viewer sends: its ID, a nonce and the password proof for the host's ID.</summary>
    static string Ticket(string? password, string? code = null, string hostId = HostId)
    {
        // With no password, the proof is made from an empty token. A two-step code is folded into
        // the token before the proof is made.
        var auth = password is null ? "" : AppSettings.ViewerAuthToken(password);
        if (code is not null) auth = PasswordProof.WithCode(auth, code);
        // Eight random bytes give a 16-character hex nonce, fresh for every ticket.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        // The proof is bound to hostId, so a host under another ID, like the daemon in the invite
        // test, needs that ID passed here.
        return $"{ViewerId}:{nonce}:{PasswordProof.Make(auth, nonce, hostId)}";
    }

    /// <summary>
    /// One ShareService on loopback that lets in the unattended password "secret". Each test makes
    /// its own and disposes it.
    /// </summary>
    sealed class Rig : IAsyncDisposable
    {
        public readonly ShareService Share = new(0, 30) { HostName = "test host" };
        public readonly AppSettings Settings = new();
        public StandInScreen? Screen;

        public Rig(string? totp = null)
        {
            Settings.SetUnattendedPassword("secret");
            if (totp is not null) Settings.UnattendedTotpSecret = totp;
            // PlatformFactory is static, so the Rig sets it here and clears it on dispose. Screen
            // stays null until a session builds the pipeline.
            HostPipeline.PlatformFactory = (i, log) => Screen = new StandInScreen(i, log);
            // Offers are judged against HostId, which is the ID that Ticket proves for by default.
            Share.Approve = offer => Task.FromResult(Settings.AcceptsUnattended(offer, HostId));
            // This must run before ConnectAsync reads LanPort.
            Share.StartLan();
        }

        public async Task<ViewerClient> ConnectAsync(string ticket)
        {
            var viewer = new ViewerClient(clipboardEnabled: false);
            await viewer.ConnectDirectAsync("127.0.0.1", Share.LanPort, default, ticket);
            return viewer;
        }

        public async ValueTask DisposeAsync()
        {
            await Share.DisposeAsync();
            HostPipeline.PlatformFactory = null;
        }
    }

    [Fact]
    public async Task AViewerWithThePasswordSeesTheScreenAndItsInputReachesThePipeline()
    {
        await using var rig = new Rig();
        var painted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var viewer = new ViewerClient(clipboardEnabled: false);
        viewer.FrameUpdated += (_, _, _, _) => painted.TrySetResult();
        await viewer.ConnectDirectAsync("127.0.0.1", rig.Share.LanPort, default, Ticket("secret"));
        // Within takes a Task<T>, so the plain Task is turned into one.
        await Within(painted.Task.ContinueWith(_ => true));

        var frame = viewer.Decoder!;
        // The decoded picture has the screen's size, so its bytes can be compared row for row with
        // a capture.
        Assert.Equal((StandInScreen.ScreenWidth, StandInScreen.ScreenHeight), (frame.Width, frame.Height));
        var expected = new byte[frame.Frame.Length];
        rig.Screen!.Capture(expected);
        // The top rows hold only the fixed gradient.
        Assert.Equal(expected.AsSpan(0, frame.Stride * 64).ToArray(), frame.Frame.AsSpan(0, frame.Stride * 64).ToArray());

        viewer.SendInput(InputMessage.Move(100, 50));
        viewer.SendInput(InputMessage.KeyEvent(0x41, down: true));
        // Only the key, which is sent last, is waited on. The move sent before it is then expected
        // to have arrived already.
        await Until(() => rig.Screen.Received.Any(m => m.Kind == InputKind.Key && m.VirtualKey == 0x41));
        Assert.Contains(InputMessage.Move(100, 50), rig.Screen.Received);
        Assert.Equal((100, 50), (rig.Screen.Cursor.X, rig.Screen.Cursor.Y));
        Assert.Equal(1, rig.Share.Stats.Viewers);
    }

    [Fact]
    public async Task AWrongPasswordAndAMissingTwoStepCodeAreRefused()
    {
        await using (var rig = new Rig())
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.ConnectAsync(Ticket("wrong")));
            Assert.Contains("refused", ex.Message);
        }
        var secret = Totp.NewSecret();
        // With a TOTP secret set, the right password alone is no longer enough.
        await using (var rig = new Rig(secret))
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.ConnectAsync(Ticket("secret")));
            Assert.Contains("two-step code", ex.Message);
            await using var viewer = await rig.ConnectAsync(Ticket("secret", Totp.Code(secret)));
            Assert.True(viewer.IsConnected);
        }
    }

    [Fact]
    public async Task AHostKeyOtherThanThePinnedOneStopsTheViewer()
    {
        await using var rig = new Rig();
        await using var viewer = new ViewerClient(clipboardEnabled: false);
        // Any 64-character pin other than the host's fingerprint stops the connect. The exception
        // carries the key that was presented.
        var ex = await Assert.ThrowsAsync<HostKeyChangedException>(() =>
            viewer.ConnectDirectAsync("127.0.0.1", rig.Share.LanPort, default, Ticket("secret"), expectedHostKey: new string('A', 64)));
        Assert.Equal(SessionCrypto.HostFingerprint(), ex.Presented);
        Assert.False(viewer.IsConnected);
    }

    [Fact]
    public async Task ChatGoesBothWaysAndAHealthQueryIsAnswered()
    {
        await using var rig = new Rig();
        var atHost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        rig.Share.ChatReceived += (_, text) => atHost.TrySetResult(text);
        await using var viewer = await rig.ConnectAsync(Ticket("secret"));
        var atViewer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var health = new TaskCompletionSource<HealthSnapshot?>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.ChatReceived += t => atViewer.TrySetResult(t);
        viewer.SessionMessageReceived += m => { if (m.T == "health") health.TrySetResult(HealthSnapshot.FromJson(m.Text)); };

        viewer.SendChat("hello host");
        Assert.Equal("hello host", await Within(atHost.Task));
        // The host sends its chat only once it counts the viewer.
        await Until(() => rig.Share.Stats.Viewers == 1);
        rig.Share.SendChat("hello viewer");
        Assert.Equal("hello viewer", await Within(atViewer.Task));

        // The host answers "healthQuery" with a "health" message whose Text holds the snapshot as
        // JSON.
        viewer.SendSession(new SessionMessage { T = "healthQuery" });
        var snap = await Within(health.Task);
        Assert.Equal(Environment.MachineName, snap!.Machine);
    }

    [Fact]
    public async Task FilesGoBothWaysOverAFilesOnlyConnectionAndAHostWithFilesOffRefuses()
    {
        await using var rig = new Rig();
        var dir = Directory.CreateDirectory(Path.Combine(data.Dir, "files-" + Guid.NewGuid().ToString("N"))).FullName;
        // The host stores what it receives in dir/host, apart from the viewer's downloads in dir.
        rig.Share.DownloadDir = Path.Combine(dir, "host");
        var local = Path.Combine(dir, "big.bin");
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(local, bytes);

        await using var viewer = new ViewerClient(downloadDir: dir, filesOnly: true);
        await viewer.ConnectDirectAsync("127.0.0.1", rig.Share.LanPort, default, Ticket("secret"));
        await viewer.Files.SendFileAsync(local, "");
        var arrived = Path.Combine(rig.Share.DownloadDir, "big.bin");
        // Both the transfer state and the file's full length are awaited before the contents are
        // compared.
        await Until(() => viewer.Files.Items.All(t => t.State == TransferState.Done) && File.Exists(arrived) && new FileInfo(arrived).Length == bytes.Length);
        Assert.Equal(bytes, File.ReadAllBytes(arrived));

        var listing = await viewer.Files.ListRemoteAsync(rig.Share.DownloadDir);
        Assert.True(listing.ok);
        Assert.Contains(listing.entries, e => e.Name == "big.bin" && e.Size == bytes.Length);
        var back = Path.Combine(dir, "back");
        await viewer.Files.PullFileAsync(arrived, back);
        await Until(() => File.Exists(Path.Combine(back, "big.bin")) && viewer.Files.Items.All(t => t.State == TransferState.Done));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(back, "big.bin")));
        // The pulled file's card names the remote folder it came from.
        Assert.Equal(rig.Share.DownloadDir, viewer.Files.Items.Last().RemoteDir);

        // This is switched off while connected, so the next listing on the same connection is
        // refused.
        rig.Share.AllowFileTransfer = false;
        var refused = await viewer.Files.ListRemoteAsync(rig.Share.DownloadDir);
        Assert.False(refused.ok);
        Assert.Contains("switched off", refused.error);
    }

    [Fact]
    public async Task ARecordedSessionPlaysBackItsPicture()
    {
        await using var rig = new Rig();
        var path = Path.Combine(data.Dir, Guid.NewGuid().ToString("N") + ".hlxrec");
        var frames = 0;
        await using (var viewer = new ViewerClient(clipboardEnabled: false))
        {
            viewer.FrameUpdated += (_, _, _, _) => Interlocked.Increment(ref frames);
            await viewer.ConnectDirectAsync("127.0.0.1", rig.Share.LanPort, default, Ticket("secret"));
            await Until(() => frames > 0);
            viewer.StartRecording(path);
            viewer.SendInput(InputMessage.Move(300, 200));
            // The move has reached the screen and more frames have followed, so the recording
            // holds the pointer mark at (300, 200).
            await Until(() => rig.Screen!.Cursor.X == 300 && frames > 3);
            await Task.Delay(300);
            viewer.StopRecording();
        }
        // The file is waited on after the viewer is disposed.
        await Until(() => new FileInfo(path).Length > 1000);

        await using var player = ViewerClient.ForPlayback();
        var shown = 0;
        player.FrameUpdated += (_, _, _, _) => Interlocked.Increment(ref shown);
        await player.PlayAsync(path, speed: 8, default);
        Assert.True(shown > 0);
        // This is the byte index of column 300, row 200, at four bytes a pixel. With a width of
        // 1000, it would be (200 × 1000 + 300) × 4 = 801200.
        var mark = (200 * player.Decoder!.Width + 300) * 4;
        // The pointer mark the stand-in drew is red in the replayed picture.
        Assert.Equal((0, 0, 255), (player.Decoder.Frame[mark], player.Decoder.Frame[mark + 1], player.Decoder.Frame[mark + 2]));
    }

    [Fact]
    public void RecordingsGoToAnAbsoluteFolderEvenWithNoVideosFolderYet() =>
        // Not the working directory: a missing ~/Videos used to give a relative "TaltaVo".
        Assert.True(Path.IsPathRooted(new AppSettings().EffectiveRecordingDir));

    [Fact]
    public async Task DaemonClientGetsStatusFromARunningHostDaemon()
    {
        var exit = await TestHost.RunAsync(new AppSettings { UseRelay = false, LanPort = 0 }, async id =>
        {
            await using var client = new DaemonClient();
            var status = new TaskCompletionSource<DaemonMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.StatusReceived += m => status.TrySetResult(m);
            // The appearance of host.pid is the sign that the daemon is up.
            await Until(() => File.Exists(Path.Combine(data.Dir, "host.pid")));
            Assert.True(await client.ConnectAsync(5000));
            var st = await Within(status.Task);
            Assert.Equal((id, "Off"), (st.Id, st.Relay));
        });
        Assert.Equal(0, exit);
        // A daemon that stops on cancellation exits with 0 and removes its pid file.
        Assert.False(File.Exists(Path.Combine(data.Dir, "host.pid")));
    }

    [Fact]
    public async Task ChatGoesBothWaysOverAFilesOnlyConnectionWithoutAScreenPlace()
    {
        await using var rig = new Rig();
        var atHost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        rig.Share.ChatReceived += (_, text) => atHost.TrySetResult(text);
        // As the chat-by-ID window opens it.
        await using var viewer = new ViewerClient(false, null, false, true);
        var atViewer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.ChatReceived += t => atViewer.TrySetResult(t);
        await viewer.ConnectDirectAsync("127.0.0.1", rig.Share.LanPort, default, Ticket("secret"));

        viewer.SendChat("hello host");
        Assert.Equal("hello host", await Within(atHost.Task));
        rig.Share.SendChat("hello window");
        Assert.Equal("hello window", await Within(atViewer.Task));
        // A files-only connection is not counted as a viewer.
        Assert.Equal(0, rig.Share.Stats.Viewers);
    }

    [Fact]
    public async Task AnInviteLetsOneColleagueInOnceAndEndsWithItsMakersSession()
    {
        // `--host` as HostDaemon runs it, on the LAN only, with the unattended password; its window says no to what it is asked.
        var settings = new AppSettings { UseRelay = false, LanPort = 0 };
        settings.SetUnattendedPassword("secret");
        await TestHost.RunAsync(settings, async id =>
        {
            await using var window = new DaemonClient();
            DaemonMessage? status = null;
            window.StatusReceived += m => status = m;
            // The window refuses every offer, so only the password and invite codes let anyone in.
            window.OfferReceived += m => _ = window.AnswerAsync(m.Sid!, false, false);
            await Until(() => File.Exists(Path.Combine(data.Dir, "host.pid")));
            Assert.True(await window.ConnectAsync(5000));
            await Until(() => status is not null);
            async Task<ViewerClient> ConnectAsync(string password)
            {
                var viewer = new ViewerClient(clipboardEnabled: false);
                // The daemon chose its own port and has its own ID, so both are taken from the
                // status and from the body's argument.
                await viewer.ConnectDirectAsync("127.0.0.1", status!.LanPort, default, Ticket(password, null, id));
                return viewer;
            }
            var maker = await ConnectAsync("secret");
            async Task<string> InviteAsync()
            {
                var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Each call adds a handler. The sources of earlier handlers are already set, so
                // their TrySetResult does nothing.
                maker.SessionMessageReceived += m => { if (m.T == SessionMessage.Invite) code.TrySetResult(m.Text!); };
                maker.SendSession(new SessionMessage { T = SessionMessage.InviteRequest });
                return await Within(code.Task);
            }

            var first = await InviteAsync();
            // An invite code takes the password's place and lets one connection in.
            await using (var colleague = await ConnectAsync(first)) Assert.True(colleague.IsConnected);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectAsync(first));

            // The window's status counts the maker alone, then nobody once its session has ended.
            var second = await InviteAsync();
            await Until(() => status?.Viewers == 1);
            await maker.DisposeAsync();
            await Until(() => status?.Viewers == 0);
            // The second invite was never used, and it ends with the session that asked for it.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectAsync(second));
        });
    }

    [Fact]
    public async Task AFirstSessionPinsTheHostKeyAndTheNextConnectsWithThePin()
    {
        await using var rig = new Rig();
        var settings = new AppSettings();
        await using (var first = await rig.ConnectAsync(Ticket("secret")))
        {
            // As the session remembers it: a key that matches no pin is stored, and with no pin yet none matches.
            Assert.False(SessionCrypto.KeyMatches(settings.PinnedHostKey(HostId), first.HostKey));
            settings.TrustHostKey(HostId, first.HostKey);
        }
        // Trusting stores the host's fingerprint as the pin for HostId.
        Assert.Equal(SessionCrypto.HostFingerprint(), settings.PinnedHostKey(HostId));
        await using var again = new ViewerClient(clipboardEnabled: false);
        await again.ConnectDirectAsync("127.0.0.1", rig.Share.LanPort, default, Ticket("secret"), expectedHostKey: settings.PinnedHostKey(HostId));
        Assert.True(again.IsConnected);
    }

    [Fact]
    public async Task AStrokeShowsInTheHostsPictureUntilCleared()
    {
        await using var rig = new Rig();
        await using var viewer = await rig.ConnectAsync(Ticket("secret"));
        await Until(() => viewer.Capabilities is not null && viewer.Decoder is not null);
        Assert.True(viewer.Capabilities!.AllowDraw);
        // This is the pixel at column 150, row 100, between the stroke's points. The decoder's
        // width equals ScreenWidth.
        var at = (100 * StandInScreen.ScreenWidth + 150) * 4;
        // Green reads 0, 255, 0 whichever way red and blue are ordered.
        bool Green() => viewer.Decoder!.Frame[at..(at + 3)] is [0, 255, 0];

        viewer.Draw(1, "#00FF00", 4, [100, 100, 200, 100]);
        await Until(Green);
        viewer.ClearDrawing();
        await Until(() => !Green());
    }
}
