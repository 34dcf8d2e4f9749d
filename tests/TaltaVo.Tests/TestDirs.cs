using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TaltaVo.Services;
using TaltaVo.Services.Daemon;

namespace TaltaVo.Tests;

/// <summary>Points HlxPaths.DataDir at a fresh folder for the tests of one class; tests that use it share a collection so they don't run at once.</summary>
public sealed class DataDirFixture : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "taltavo-tests-" + Guid.NewGuid().ToString("N"));
    public DataDirFixture() { Directory.CreateDirectory(Dir); HlxPaths.DataDir = Dir; }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

[CollectionDefinition("data dir")]
public sealed class DataDirCollection : ICollectionFixture<DataDirFixture>;

/// <summary>`--host` as HostDaemon runs it, on <paramref name="settings"/> saved first; the body gets the host's ID, the daemon stops after it.</summary>
public static class TestHost
{
    /// <returns>The daemon's exit code.</returns>
    public static async Task<int> RunAsync(AppSettings settings, Func<string, Task> body)
    {
        settings.Save();
        var id = LocalIdentity.Load().TaltaVoId;
        using var cts = new CancellationTokenSource();
        var daemon = HostDaemon.RunAsync(["--host"], cts.Token);
        try { await body(id); }
        finally { cts.Cancel(); }
        return await daemon.WaitAsync(TimeSpan.FromSeconds(10));
    }
}

/// <summary>The account stand-in, signing with <paramref name="secret"/>, runs <paramref name="body"/> with Ann signed in; then Ann signs out and it stops.</summary>
public static class TestAccount
{
    public static async Task AsAnnAsync(string? secret, Func<Task> body)
    {
        var dir = Path.Combine(Path.GetTempPath(), "taltavo-acct-" + Guid.NewGuid().ToString("N"));
        var accounts = new AccountStub.AccountServer(dir) { Secret = secret };
        accounts.Start(AccountServerPort.Port);
        try
        {
            Assert.True((await AccountSession.RegisterAsync("Ann", "ann@example.test", "ann's password")).Ok);
            await body();
        }
        finally
        {
            await AccountSession.SignOutAsync();
            // Stopping waits on the server, which a window test's UI thread must not do.
            await Task.Run(accounts.Stop);
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}

/// <summary>
/// Before any test runs, this test process gets a user folder (HlxPaths.UserDir) and a temp folder
/// of its own, so it never shares identity, settings or a host's "TaltaVo.Host" pipe with the user
/// or with another test run. AccountSession reads its server once, from account.json in that user
/// folder: it names the port the account stand-in will take.
/// </summary>
public static class AccountServerPort
{
    public static int Port { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "taltavo-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "home"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(root, "tmp"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch { } };
        Directory.CreateDirectory(Path.GetTempPath());
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        Directory.CreateDirectory(HlxPaths.UserDir);
        File.WriteAllText(Path.Combine(HlxPaths.UserDir, "account.json"), $"{{\"server\":\"http://127.0.0.1:{Port}\"}}");
    }
}
