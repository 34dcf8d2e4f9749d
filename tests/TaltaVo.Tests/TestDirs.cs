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
