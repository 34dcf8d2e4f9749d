using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TaltaVo.Services;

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

/// <summary>
/// AccountSession reads its server once, from account.json in the user folder (kept apart for the
/// tests by test.runsettings): it is written before any test runs, naming the port the account
/// stand-in will take.
/// </summary>
public static class AccountServerPort
{
    public static int Port { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.GetTempPath());
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        Directory.CreateDirectory(HlxPaths.UserDir);
        File.WriteAllText(Path.Combine(HlxPaths.UserDir, "account.json"), $"{{\"server\":\"http://127.0.0.1:{Port}\"}}");
    }
}
