using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TaltaVo.AccountStub;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;
using TaltaVo.Relay;
using TaltaVo.Services;

namespace TaltaVo.Tests;

/// <summary>RelayClient and the viewer's relay connect against the relay stand-in on loopback.</summary>
[Collection("data dir")]
public sealed class RelayTests : IDisposable
{
    const string Secret = "the account stand-in's secret for these tests";
    // One certificate, as one relay keeps: a host that stored its fingerprint trusts every test's relay.
    static readonly X509Certificate2 Certificate = RelayServer.MakeCertificate();
    /// <summary>
    /// This is the same secret that TestAccount.AsAnnAsync signs with, so the relay accepts tokens
    /// for accounts made there.
    /// </summary>
    readonly RelayServer _relay = new(0, Certificate) { AccountSecret = Secret };
    /// <summary>
    /// One device is used for every password host, so each of them registers with the same ID and
    /// DeviceId.
    /// </summary>
    readonly LocalIdentity _hostDevice = Device("123456789");

    /// <summary>
    /// xUnit builds the class for each test, so every test gets its own relay, started here and
    /// stopped in Dispose. The fixture is taken so that the data dir is set first.
    /// </summary>
    public RelayTests(DataDirFixture _) => _relay.Start();

    public void Dispose() => _relay.Stop();

    static LocalIdentity Device(string id) => new() { TaltaVoId = id, DeviceName = "pc " + id, DeviceId = Guid.NewGuid() };

    async Task<RelayClient> OnlineHostAsync(LocalIdentity id, ShareService share)
    {
        var host = new RelayClient(id, share);
        host.Start("127.0.0.1", _relay.Port);
        // The host gets up to 100 × 50 ms, five seconds, to come online.
        for (int i = 0; i < 100 && host.State != RelayState.Online; i++) await Task.Delay(50);
        Assert.Equal(RelayState.Online, host.State);
        return host;
    }

    [Fact]
    public async Task HostRegistersGoesOnlineAndIsPresentToOthers()
    {
        var share = new ShareService(0, 0);
        await using var host = await OnlineHostAsync(Device("123456789"), share);
        Assert.Equal((1, _relay.Name, "127.0.0.1", _relay.Port), (host.DevicesOnline, host.RelayName, share.RelayHost, share.RelayPort));

        var online = await RelayClient.PresenceAsync("127.0.0.1", _relay.Port, ["123456789", "987654321"]);
        Assert.Equal(["123456789"], online);
    }

    [Fact]
    public async Task AnIdHeldByAnotherDeviceIsReplacedAndTold()
    {
        await using var first = await OnlineHostAsync(Device("123456789"), new ShareService(0, 0));
        // This is the same ID under a new DeviceId, while the first device still holds it.
        var second = Device("123456789");
        string? told = null;
        var host = new RelayClient(second, new ShareService(0, 0));
        host.IdChanged += id => told = id;
        await using (host)
        {
            host.Start("127.0.0.1", _relay.Port);
            // State is not asserted. The loop only gives the relay time to answer.
            for (int i = 0; i < 100 && host.State != RelayState.Online; i++) await Task.Delay(50);
        }
        Assert.NotNull(told);
        // The new ID is in the identity object and is also saved, since Load reads it back.
        Assert.Equal((told, told), (second.TaltaVoId, LocalIdentity.Load().TaltaVoId));
        Assert.NotEqual("123456789", told);
    }

    [Fact]
    public async Task ProbeSaysWhetherTheRelayAnswers()
    {
        var (online, _, name, _) = await RelayClient.ProbeAsync("127.0.0.1", _relay.Port);
        Assert.True(online);
        Assert.Equal(_relay.Name, name);

        // The port is kept before stopping, so the probe goes to the port the relay had.
        var port = _relay.Port;
        _relay.Stop();
        Assert.False((await RelayClient.ProbeAsync("127.0.0.1", port)).online);
    }

    [Fact]
    public async Task UdpEchoTellsTheSocketItsAddress()
    {
        using var socket = UdpPunch.OpenSocket();
        var seen = await UdpPunch.DiscoverAsync(socket, "127.0.0.1", _relay.Port, default);
        // On loopback, the address the relay sees carries the socket's own port.
        Assert.Equal(((IPEndPoint)socket.Client.LocalEndPoint!).Port, seen?.Port);
    }

    [Fact]
    public async Task ARelayThatCannotBeReachedIsUnreachable()
    {
        var port = _relay.Port;
        _relay.Stop();
        await using var host = new RelayClient(Device("123456789"), new ShareService(0, 0));
        host.Start("127.0.0.1", port);
        for (int i = 0; i < 100 && host.State != RelayState.Unreachable; i++) await Task.Delay(50);
        Assert.Equal(RelayState.Unreachable, host.State);
    }

    /// <summary>A host (the same device each time) that lets in the unattended password of <paramref name="settings"/>, as HostController does.</summary>
    async Task<RelayClient> PasswordHostAsync(AppSettings settings)
    {
        var id = _hostDevice;
        var host = await OnlineHostAsync(id, new ShareService(0, 0));
        host.Approve = offer => Task.FromResult(settings.AcceptsUnattended(offer, id.TaltaVoId));
        return host;
    }

    Task ViewAsync(ViewerClient viewer, string targetId, string? auth) =>
        viewer.ConnectViaRelayAsync("127.0.0.1", _relay.Port, Device("555555555"), targetId, auth);

    static Task<SessionMessage> Next(ViewerClient v, string type)
    {
        var got = new TaskCompletionSource<SessionMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        v.SessionMessageReceived += m => { if (m.T == type) got.TrySetResult(m); };
        // Callers take this before connecting, so the first message of the type is not missed.
        return got.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task AViewerWithThePasswordGetsTheHostsScreenThroughTheRelay()
    {
        var settings = new AppSettings();
        settings.SetUnattendedPassword("right");
        await using var host = await PasswordHostAsync(settings);
        await using var viewer = new ViewerClient(clipboardEnabled: false);
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.FrameUpdated += (_, _, _, _) => frame.TrySetResult();

        // The ID is given with spaces and still reaches the host.
        await ViewAsync(viewer, "123 456 789", AppSettings.ViewerAuthToken("right"));
        Assert.Equal(("Relay", SessionCrypto.HostFingerprint()), (viewer.Route, viewer.HostKey));
        Assert.NotEmpty(viewer.RelaySessionId);
        await frame.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task AWrongPasswordAnUnknownIdAndAMissingCodeEachTellTheViewer()
    {
        var settings = new AppSettings();
        settings.SetUnattendedPassword("right");
        await using (var host = await PasswordHostAsync(settings))
        {
            await using var viewer = new ViewerClient(clipboardEnabled: false);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(
                () => ViewAsync(viewer, "123456789", AppSettings.ViewerAuthToken("wrong")));
            Assert.Equal("The remote PC refused the session.", refused.Message);
            // The refused viewer is reused. An ID with no host online gets its own message.
            var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => ViewAsync(viewer, "987654321", null));
            Assert.Contains("not online", unknown.Message);
        }

        settings.UnattendedTotpSecret = Totp.NewSecret();
        await using (var host = await PasswordHostAsync(settings))
        {
            await using var viewer = new ViewerClient(clipboardEnabled: false);
            var token = AppSettings.ViewerAuthToken("right");
            // When no code is sent, a code is asked for and the answer is not called wrong.
            Assert.False((await Assert.ThrowsAsync<TwoStepRequiredException>(() => ViewAsync(viewer, "123456789", token))).Wrong);
            // This is half the range away from the current code, wrapped to six digits. For
            // example, 123456 becomes 623456 and 700000 becomes 200000, so it never equals the
            // current code.
            var bad = (int.Parse(Totp.Code(settings.UnattendedTotpSecret)) + 500_000) % 1_000_000;
            Assert.True((await Assert.ThrowsAsync<TwoStepRequiredException>(
                () => ViewAsync(viewer, "123456789", PasswordProof.WithCode(token, bad.ToString("D6"))))).Wrong);
        }
    }

    [Fact]
    public async Task ARelayedViewerThatMovesToTheLanKeepsItsPlace()
    {
        var settings = new AppSettings();
        settings.SetUnattendedPassword("right");
        // UDP direct is on, so the relayed viewer is also sent a punch offer.
        await using var share = new ShareService(0, 30) { AllowUdpDirect = true };
        share.StartLan();
        share.Approve = offer => Task.FromResult(settings.AcceptsUnattended(offer, "123456789"));
        await using var host = await OnlineHostAsync(Device("123456789"), share);
        host.Approve = share.Approve;
        var token = AppSettings.ViewerAuthToken("right");

        await using var colleague = new ViewerClient(clipboardEnabled: false);
        var rosters = new System.Collections.Concurrent.ConcurrentQueue<List<int>>();
        colleague.SessionMessageReceived += m => { if (m.T == SessionMessage.Team) rosters.Enqueue(m.Members!.Select(x => x.Pid).ToList()); };
        var colleagueTeam = Next(colleague, SessionMessage.Team);
        await ViewAsync(colleague, "123456789", token);
        var mine = (await colleagueTeam).Index!.Value;

        var relayed = new ViewerClient(clipboardEnabled: false);
        // All three are taken before connecting, so none of their messages is missed.
        var (relayedTeam, offer, punch) = (Next(relayed, SessionMessage.Team), Next(relayed, SessionMessage.DirectOffer), Next(relayed, SessionMessage.PunchOffer));
        await ViewAsync(relayed, "123456789", token);
        var pid = (await relayedTeam).Index!.Value;
        var ticket = await offer;
        await using var direct = new ViewerClient(clipboardEnabled: false);
        var directTeam = Next(direct, SessionMessage.Team);
        // The direct client takes the relayed viewer's place and gets the same team index.
        await direct.ConnectDirectAsync("127.0.0.1", ticket.Port!.Value, default, ticket.Text);
        Assert.Equal(pid, (await directTeam).Index);
        // The UDP route's ticket named the same place: it is no longer good.
        var udpTicket = (await punch).Text;
        await using (var late = new ViewerClient(clipboardEnabled: false))
            await Assert.ThrowsAsync<InvalidOperationException>(() => late.ConnectDirectAsync("127.0.0.1", ticket.Port!.Value, default, udpTicket));
        await relayed.DisposeAsync();
        // The pause lets the rosters sent after the relayed client leaves arrive.
        await Task.Delay(500);

        // The colleague never sees the viewer twice, under another id, or gone.
        Assert.All(rosters.Skip(1), r => Assert.Equal(new[] { mine, pid }, r.Order()));
        // These are the colleague and the direct client.
        Assert.Equal(2, share.Stats.Viewers);
    }

    /// <summary>
    /// Registering Bob makes him the signed-in account in Ann's place.
    /// </summary>
    static Task SignInAsBobAsync() => AccountSession.RegisterAsync("Bob", "bob@example.test", "bob's password");

    /// <summary>Runs <paramref name="body"/> against `--host` as HostDaemon runs it, on this relay only; the body gets its ID.</summary>
    Task DaemonHostAsync(Func<string, Task> body) =>
        TestHost.RunAsync(new AppSettings { RelayHost = "127.0.0.1", RelayPort = _relay.Port, LanListener = false }, async id =>
        {
            // The relay gets up to 200 × 50 ms, ten seconds, to report the daemon online.
            for (int i = 0; i < 200 && !(await RelayClient.PresenceAsync("127.0.0.1", _relay.Port, [id])).Contains(id); i++) await Task.Delay(50);
            await body(id);
        });

    [Fact]
    public Task AViewerOnTheHostsAccountIsLetInWithoutAPasswordAndOneOnAnotherIsNot() => TestAccount.AsAnnAsync(Secret, () => DaemonHostAsync(async id =>
    {
        await using (var viewer = new ViewerClient(clipboardEnabled: false))
        {
            await ViewAsync(viewer, id, null);
            Assert.True(viewer.IsConnected);
        }
        await SignInAsBobAsync();
        await using var stranger = new ViewerClient(clipboardEnabled: false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ViewAsync(stranger, id, null));
    }));

    [Fact]
    public Task AWakeForAnOfflineDeviceGoesOutThroughAnotherOnlineHostOfTheAccountOnly() => TestAccount.AsAnnAsync(Secret, async () =>
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Target is static, so the finally block resets it after the test.
        WakeOnLan.Target = (IPEndPoint)listener.Client.LocalEndPoint!;
        try
        {
            await using var other = await OnlineHostAsync(Device("123456789"), new ShareService(0, 0));
            Assert.True(await AccountSession.WakeViaRelayAsync("127.0.0.1", _relay.Port, "987654321", ["02-00-5E-10-00-01"]));
            var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10))).Buffer;
            // A magic packet is six 0xFF bytes followed by the MAC 16 times: 6 + 16 × 6 = 102,
            // with the last copy starting at 96.
            Assert.Equal((102, "02005E100001"), (packet.Length, Convert.ToHexString(packet, 96, 6)));

            await SignInAsBobAsync();
            Assert.False(await AccountSession.WakeViaRelayAsync("127.0.0.1", _relay.Port, "987654321", ["02-00-5E-10-00-01"]));
        }
        finally { WakeOnLan.Target = null; }
    });

    [Fact]
    public async Task RelayedSessionsHoldToTheFreePlanTheirTimeRunsOutAndAThirdIsRefused()
    {
        var settings = new AppSettings();
        settings.SetUnattendedPassword("right");
        // The relay's limit, all but fifteen seconds of it spent: time for both sessions to move and
        // for each warning to be seen on a slow machine.
        await using var share = new ShareService(0, 0) { LimitSpent = TimeSpan.FromMinutes(Plans.FreeSessionMinutes) - TimeSpan.FromSeconds(15) };
        share.StartLan();
        await using var host = await OnlineHostAsync(_hostDevice, share);
        host.Approve = offer => Task.FromResult(settings.AcceptsUnattended(offer, _hostDevice.TaltaVoId));
        var token = AppSettings.ViewerAuthToken("right");
        // As the session tab switches: the direct client takes the relayed one's place and relay session.
        async Task MoveToLanAsync(ViewerClient direct)
        {
            await using var relayed = new ViewerClient(clipboardEnabled: false);
            var offer = Next(relayed, SessionMessage.DirectOffer);
            await ViewAsync(relayed, "123456789", token);
            var ticket = await offer;
            await direct.ConnectDirectAsync("127.0.0.1", ticket.Port!.Value, default, ticket.Text);
            // The relay session must be taken before the relayed client is disposed at the end of
            // this method.
            direct.TakeRelaySession(relayed);
        }

        await using var first = new ViewerClient(clipboardEnabled: false);
        await using var second = new ViewerClient(clipboardEnabled: false);
        var said = new List<string>();
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Messages arrive off the test's thread, hence the lock. Index is appended so the warnings
        // can be told apart.
        first.SessionMessageReceived += m => { if (m.T is SessionMessage.TimeLeft or SessionMessage.TimeUp) lock (said) said.Add(m.T + m.Index); };
        first.Disconnected += why => ended.TrySetResult(why);
        await MoveToLanAsync(first);
        await MoveToLanAsync(second);
        await using var third = new ViewerClient(clipboardEnabled: false);
        // Two sessions held is the free limit, and the refusal names both holders.
        var refused = await Assert.ThrowsAsync<ConnectRefusedException>(() => ViewAsync(third, "123456789", token));
        Assert.True(refused.IsPlanLimit);
        Assert.Equal((Plans.FreeSessions, false, 2), (refused.Max, refused.Paid, refused.Holders.Count));

        await ended.Task.WaitAsync(TimeSpan.FromSeconds(60));
        lock (said) Assert.Equal([SessionMessage.TimeLeft + 5, SessionMessage.TimeLeft + 1, SessionMessage.TimeUp], said);
    }
}
