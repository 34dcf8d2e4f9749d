using System.Net;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;
using TaltaVo.Relay;
using TaltaVo.Services;

namespace TaltaVo.Tests;

/// <summary>RelayClient and the viewer's relay connect against the relay stand-in on loopback.</summary>
[Collection("data dir")]
public sealed class RelayTests : IDisposable
{
    readonly RelayServer _relay = new(0);

    public RelayTests(DataDirFixture _) => _relay.Start();

    public void Dispose() => _relay.Stop();

    static LocalIdentity Device(string id) => new() { TaltaVoId = id, DeviceName = "pc " + id, DeviceId = Guid.NewGuid() };

    async Task<RelayClient> OnlineHostAsync(LocalIdentity id, ShareService share)
    {
        var host = new RelayClient(id, share);
        host.Start("127.0.0.1", _relay.Port);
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
        Assert.True(await RelayClient.WakeAsync("127.0.0.1", _relay.Port, Device("555555555"), "123 456 789", "token", default));
        Assert.False(await RelayClient.WakeAsync("127.0.0.1", _relay.Port, Device("555555555"), "987654321", "token", default));
    }

    [Fact]
    public async Task AnIdHeldByAnotherDeviceIsReplacedAndTold()
    {
        await using var first = await OnlineHostAsync(Device("123456789"), new ShareService(0, 0));
        var second = Device("123456789");
        string? told = null;
        var host = new RelayClient(second, new ShareService(0, 0));
        host.IdChanged += id => told = id;
        await using (host)
        {
            host.Start("127.0.0.1", _relay.Port);
            for (int i = 0; i < 100 && host.State != RelayState.Online; i++) await Task.Delay(50);
        }
        Assert.NotNull(told);
        Assert.Equal((told, told), (second.TaltaVoId, LocalIdentity.Load().TaltaVoId));
        Assert.NotEqual("123456789", told);
    }

    [Fact]
    public async Task ProbeSaysWhetherTheRelayAnswers()
    {
        var (online, _, name, _) = await RelayClient.ProbeAsync("127.0.0.1", _relay.Port);
        Assert.True(online);
        Assert.Equal(_relay.Name, name);

        var port = _relay.Port;
        _relay.Stop();
        Assert.False((await RelayClient.ProbeAsync("127.0.0.1", port)).online);
    }

    [Fact]
    public async Task UdpEchoTellsTheSocketItsAddress()
    {
        using var socket = UdpPunch.OpenSocket();
        var seen = await UdpPunch.DiscoverAsync(socket, "127.0.0.1", _relay.Port, default);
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

    /// <summary>A host that lets in the unattended password of <paramref name="settings"/>, as HostController does.</summary>
    async Task<RelayClient> PasswordHostAsync(AppSettings settings)
    {
        var id = Device("123456789");
        var host = await OnlineHostAsync(id, new ShareService(0, 0));
        host.Approve = offer => Task.FromResult(settings.AcceptsUnattended(offer, id.TaltaVoId));
        return host;
    }

    Task ViewAsync(ViewerClient viewer, string targetId, string? auth) =>
        viewer.ConnectViaRelayAsync("127.0.0.1", _relay.Port, Device("555555555"), targetId, auth);

    [Fact]
    public async Task AViewerWithThePasswordGetsTheHostsScreenThroughTheRelay()
    {
        var settings = new AppSettings();
        settings.SetUnattendedPassword("right");
        await using var host = await PasswordHostAsync(settings);
        await using var viewer = new ViewerClient(clipboardEnabled: false);
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.FrameUpdated += (_, _, _, _) => frame.TrySetResult();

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
            var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => ViewAsync(viewer, "987654321", null));
            Assert.Contains("not online", unknown.Message);
        }

        settings.UnattendedTotpSecret = Totp.NewSecret();
        await using (var host = await PasswordHostAsync(settings))
        {
            await using var viewer = new ViewerClient(clipboardEnabled: false);
            var token = AppSettings.ViewerAuthToken("right");
            Assert.False((await Assert.ThrowsAsync<TwoStepRequiredException>(() => ViewAsync(viewer, "123456789", token))).Wrong);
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
        await using var share = new ShareService(0, 30);
        share.StartLan();
        share.Approve = offer => Task.FromResult(settings.AcceptsUnattended(offer, "123456789"));
        await using var host = await OnlineHostAsync(Device("123456789"), share);
        host.Approve = share.Approve;
        var token = AppSettings.ViewerAuthToken("right");
        static Task<SessionMessage> Next(ViewerClient v, string type)
        {
            var got = new TaskCompletionSource<SessionMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            v.SessionMessageReceived += m => { if (m.T == type) got.TrySetResult(m); };
            return got.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        await using var colleague = new ViewerClient(clipboardEnabled: false);
        var rosters = new System.Collections.Concurrent.ConcurrentQueue<List<int>>();
        colleague.SessionMessageReceived += m => { if (m.T == SessionMessage.Team) rosters.Enqueue(m.Members!.Select(x => x.Pid).ToList()); };
        var colleagueTeam = Next(colleague, SessionMessage.Team);
        await ViewAsync(colleague, "123456789", token);
        var mine = (await colleagueTeam).Index!.Value;

        var relayed = new ViewerClient(clipboardEnabled: false);
        var (relayedTeam, offer) = (Next(relayed, SessionMessage.Team), Next(relayed, SessionMessage.DirectOffer));
        await ViewAsync(relayed, "123456789", token);
        var pid = (await relayedTeam).Index!.Value;
        var ticket = await offer;
        await using var direct = new ViewerClient(clipboardEnabled: false);
        var directTeam = Next(direct, SessionMessage.Team);
        await direct.ConnectDirectAsync("127.0.0.1", ticket.Port!.Value, default, ticket.Text);
        Assert.Equal(pid, (await directTeam).Index);
        await relayed.DisposeAsync();
        await Task.Delay(500);

        // The colleague never sees the viewer twice, under another id, or gone.
        Assert.All(rosters.Skip(1), r => Assert.Equal(new[] { mine, pid }, r.Order()));
        Assert.Equal(2, share.Stats.Viewers);
    }
}
