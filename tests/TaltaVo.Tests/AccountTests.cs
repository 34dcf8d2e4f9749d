using System.Text.Json;
using System.Text.Json.Nodes;
using TaltaVo.AccountStub;
using TaltaVo.Core.Security;
using TaltaVo.Services;

namespace TaltaVo.Tests;

/// <summary>AccountSession and Updater against the account stand-in on loopback.</summary>
[Collection("data dir")]
public sealed class AccountTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "taltavo-acct-" + Guid.NewGuid().ToString("N"));
    readonly AccountServer _server;

    /// <summary>
    /// The "data dir" collection keeps these tests from running alongside others that share the
    /// program's data folder and static sign-in state.
    /// </summary>
    public AccountTests()
    {
        _server = new AccountServer(_dir);
        _server.Start(AccountServerPort.Port);
    }

    public void Dispose()
    {
        // AccountSession is static, so signing out here keeps the next test from starting signed
        // in. It has to happen before the server stops.
        AccountSession.SignOutAsync().GetAwaiter().GetResult();
        _server.Stop();
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task SignInNeedsTheRightPasswordAndTwoStepCodeAndSignOutForgetsTheToken()
    {
        Assert.True((await AccountSession.RegisterAsync("Ann", "ann@example.test", "correct horse")).Ok);
        await AccountSession.SignOutAsync();
        // Registering signs Ann in, and signing out must leave no token to hand out.
        Assert.Null(await AccountSession.AccessTokenAsync());

        var wrong = await AccountSession.SignInAsync("ann@example.test", "wrong horse");
        Assert.False(wrong.Ok);
        Assert.False(AccountSession.SignedIn);

        // Two-step is turned on in the stand-in's data file.
        var file = Path.Combine(_dir, "accounts.json");
        var state = JsonNode.Parse(File.ReadAllText(file))!;
        var secret = Totp.NewSecret();
        state["users"]![0]!["totpSecret"] = secret;
        File.WriteAllText(file, state.ToJsonString());

        var first = await AccountSession.SignInAsync("ann@example.test", "correct horse");
        // The right password alone only gets as far as the code prompt, and the session is not yet
        // signed in.
        Assert.True(first.NeedCode);
        Assert.False(AccountSession.SignedIn);
        Assert.True((await AccountSession.SignInAsync("ann@example.test", "correct horse", Totp.Code(secret))).Ok);
        Assert.Equal("ann@example.test", AccountSession.Account!.Email);
        Assert.NotNull(await AccountSession.AccessTokenAsync());

        // Each refresh spends the refresh token and hands back the next one.
        for (var i = 0; i < 2; i++)
        {
            // With the access token forgotten, the next AccessTokenAsync has to go through a
            // refresh. The second pass only works if the first one stored the new refresh token.
            AccountSession.ForgetAccessToken();
            Assert.NotNull(await AccountSession.AccessTokenAsync());
        }
        Assert.True(AccountSession.SignedIn);

        await AccountSession.SignOutAsync();
        Assert.False(AccountSession.SignedIn);
        Assert.Null(await AccountSession.AccessTokenAsync());
    }

    [Fact]
    public async Task UpdateCheckOffersOnlyWhatTheManifestNames()
    {
        // With no updates.json yet, nothing is offered.
        Assert.False((await Updater.CheckAsync())!.Available);
        // The manifest is keyed by Updater.Platform, so only an entry under this platform's name
        // can be offered.
        File.WriteAllText(Path.Combine(_dir, "updates.json"),
            JsonSerializer.Serialize(new Dictionary<string, object> { [Updater.Platform] = new { version = "99.0.0", url = "http://127.0.0.1/x" } }));
        var offered = await Updater.CheckAsync();
        Assert.True(offered!.Available);
        Assert.Equal("99.0.0", offered.Version);
    }
}
