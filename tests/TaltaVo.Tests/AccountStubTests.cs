using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using TaltaVo.AccountStub;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;

namespace TaltaVo.Tests;

/// <summary>The account stand-in's own rules, over HTTP on loopback.</summary>
public sealed class AccountStubTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "taltavo-account-" + Guid.NewGuid().ToString("N"));
    readonly AccountServer _server;
    readonly HttpClient _http = new();
    static readonly object Device = new { taltaVoId = "123456789", deviceId = Guid.NewGuid(), deviceName = "pc", deviceKey = "AB12" };

    public AccountStubTests()
    {
        _server = new AccountServer(_dir);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_server.Start(0)}");
    }

    public void Dispose()
    {
        _server.Stop();
        _http.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    async Task<(HttpStatusCode Status, JsonElement Reply)> Post(string path, object body)
    {
        using var res = await _http.PostAsJsonAsync(path, body);
        return (res.StatusCode, await res.Content.ReadFromJsonAsync<JsonElement>());
    }

    Task<(HttpStatusCode, JsonElement)> Register() =>
        Post("/api/v1/auth/register", new { name = "Ann", email = "ann@example.test", password = "correct horse", deviceInfo = Device });

    Task<(HttpStatusCode Status, JsonElement Reply)> LogIn(string password, string? code = null) =>
        Post("/api/v1/auth/login", new { email = "ann@example.test", password, code, deviceInfo = Device });

    [Fact]
    public async Task RegisteredUserLogsInWithATokenForThisDevice()
    {
        var (status, reg) = await Register();
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(reg.GetProperty("ok").GetBoolean());

        var (_, r) = await LogIn("correct horse");
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(r.GetProperty("refreshToken").GetString()!);
        Assert.Equal("ann@example.test", r.GetProperty("account").GetProperty("email").GetString());
        var claims = AccountToken.Peek(r.GetProperty("accessToken").GetString()!)!;
        Assert.Equal("AB12", claims.Key);
        Assert.True(claims.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > 30 * 60);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        await Register();
        var (status, r) = await LogIn("wrong horse");
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.False(r.TryGetProperty("refreshToken", out _));
    }

    [Fact]
    public async Task TwoStepUserNeedsTheRightCodeAndCannotReuseIt()
    {
        await Register();
        // Two-step is turned on in the stand-in's data file.
        var file = Path.Combine(_dir, "accounts.json");
        var state = JsonNode.Parse(File.ReadAllText(file))!;
        var secret = Totp.NewSecret();
        state["users"]![0]!["totpSecret"] = secret;
        File.WriteAllText(file, state.ToJsonString());

        var (_, noCode) = await LogIn("correct horse");
        Assert.True(noCode.GetProperty("needCode").GetBoolean());
        Assert.False(noCode.GetProperty("ok").GetBoolean());
        var (_, wrong) = await LogIn("correct horse", Totp.Code(secret, DateTimeOffset.UtcNow.AddMinutes(10)));
        Assert.True(wrong.GetProperty("needCode").GetBoolean());

        var code = Totp.Code(secret);
        var (_, ok) = await LogIn("correct horse", code);
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.True(ok.GetProperty("account").GetProperty("twoFactor").GetBoolean());
        var (_, again) = await LogIn("correct horse", code);
        Assert.True(again.GetProperty("needCode").GetBoolean());
    }

    [Fact]
    public async Task RefreshAfterLogoutIsRefused()
    {
        var (_, reg) = await Register();
        var refresh = new { refreshToken = reg.GetProperty("refreshToken").GetString(), deviceInfo = Device };
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/v1/auth/refresh", refresh)).Status);

        await Post("/api/v1/auth/logout", new { refresh.refreshToken });
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/api/v1/auth/refresh", refresh)).Status);
    }

    [Fact]
    public async Task UpdateIsOfferedOnlyWhenTheManifestNamesANewerVersion()
    {
        async Task<JsonElement> Check() => await _http.GetFromJsonAsync<JsonElement>("/api/v1/updates/windows?v=0.8.3");
        Assert.False((await Check()).GetProperty("available").GetBoolean());

        File.WriteAllText(Path.Combine(_dir, "updates.json"),
            """{"windows":{"version":"0.9.0","url":"https://downloads.example/TaltaVoSetup.exe","sha256":"ab","size":7,"notes":"n"}}""");
        var u = await Check();
        Assert.True(u.GetProperty("available").GetBoolean());
        Assert.Equal("0.9.0", u.GetProperty("version").GetString());
        Assert.False((await _http.GetFromJsonAsync<JsonElement>("/api/v1/updates/windows?v=0.9.0")).GetProperty("available").GetBoolean());
    }
}
