using System.Threading.Channels;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.Tests;

/// <summary>Two engines wired back to back, as a viewer (A) and a host (B) would be.</summary>
public sealed class FileTransferTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder and engines.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "taltavo-files-" + Guid.NewGuid().ToString("N"));
    string DirA => Path.Combine(_root, "a");
    string DirB => Path.Combine(_root, "b");
    readonly List<FileTransferEngine> _all = [];
    FileTransferEngine _a = null!, _b = null!;

    public FileTransferTests()
    {
        Directory.CreateDirectory(_root);
        // Tests may call Wire again. Earlier engines stay in _all so they are still disposed.
        Wire(0);
    }

    public void Dispose()
    {
        _all.ForEach(e => e.Dispose());
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>Each engine's messages go through a channel to the other's HandleAsync, in order; delayMs slows B's replies.</summary>
    void Wire(int delayMs, Func<byte[], byte[]?>? host = null)
    {
        // toA is made first because the host stub writes its replies into it. _a is read only when
        // a message arrives.
        var toA = Pipe(m => _a.HandleAsync(m, default), delayMs);
        var toB = Pipe(async m =>
        {
            // The host stub may return null, which means no reply.
            if (host is null) await _b.HandleAsync(m, default);
            else if (host(m) is { } reply) await toA.Writer.WriteAsync(reply);
        }, 0);
        _all.Add(_a = new FileTransferEngine((m, ct) => toB.Writer.WriteAsync(m, ct), DirA));
        _all.Add(_b = new FileTransferEngine((m, ct) => toA.Writer.WriteAsync(m, ct), DirB));
    }

    static Channel<byte[]> Pipe(Func<byte[], Task> handle, int delayMs)
    {
        var c = Channel.CreateUnbounded<byte[]>();
        // A single reader per channel handles messages one at a time, in order.
        _ = Task.Run(async () =>
        {
            await foreach (var m in c.Reader.ReadAllAsync())
            {
                if (delayMs > 0) await Task.Delay(delayMs);
                await handle(m);
            }
        });
        return c;
    }

    static async Task<TransferItem> Until(FileTransferEngine e, Func<TransferItem, bool> done)
    {
        // This polls for about 10 seconds (1000 × 10 ms) before timing out.
        for (var i = 0; i < 1000; i++)
        {
            if (e.Items.FirstOrDefault(done) is { } t) return t;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }

    /// <summary>Random bytes with a run of zeros, so chunks go both packed and plain.</summary>
    string Source(string name, int size)
    {
        var bytes = new byte[size];
        // The second half stays zero from the new array.
        Random.Shared.NextBytes(bytes.AsSpan(0, size / 2));
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task SentAndPulledFilesArriveWhole()
    {
        var src = Source("big.bin", 700_000);
        await _a.SendFileAsync(src, "in");
        var sent = await Until(_a, t => t.State == TransferState.Done);
        Assert.Equal(700_000, sent.Transferred);
        // The time left keeps its hours.
        Assert.Equal("1:40:00", new TransferItem { Size = 6_000_000, BytesPerSecond = 1000 }.Eta);
        var landed = Path.Combine(DirB, "in", "big.bin");
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(landed));

        var back = Path.Combine(_root, "back");
        await _a.PullFileAsync(landed, back);
        // Outgoing is false only for the pulled item, not for the earlier send.
        await Until(_a, t => !t.Outgoing && t.State == TransferState.Done);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(back, "big.bin")));
        // A missing remote file surfaces as an IOException.
        await Assert.ThrowsAsync<IOException>(() => _a.PullFileAsync(Path.Combine(DirB, "none.bin"), back));
    }

    [Fact]
    public async Task ClipboardFoldersKeepTheirTreeUnderTheClipFolder()
    {
        var folder = Path.Combine(_root, "docs");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "x.txt"), "x");
        var id = Guid.NewGuid().ToString("N")[..12];
        long last = 0;
        var names = await _a.SendClipboardAsync([folder, Source("one.bin", 1000)], id, default, (done, total) => last = done);
        // The clip folder lies outside _root, so the finally block deletes it.
        var clip = FileTransferEngine.ResolveDir("%HLXCLIP%\\" + id);
        try
        {
            // Only the top-level names are returned.
            Assert.Equal(["docs", "one.bin"], names);
            Assert.Equal("x", File.ReadAllText(Path.Combine(clip, "docs", "sub", "x.txt")));
            // The final progress is 1 byte of x.txt plus 1000 bytes of one.bin.
            Assert.Equal(1001, last);
        }
        finally { Directory.Delete(clip, true); }
    }

    [Fact]
    public async Task ResumedTransferSkipsWhatWasThere()
    {
        var src = Source("part.bin", 300_000);
        Directory.CreateDirectory(DirB);
        // The partial copy holds other bytes, so what arrives shows which part was sent.
        File.WriteAllBytes(Path.Combine(DirB, "part.bin"), Enumerable.Repeat((byte)7, 100_000).ToArray());
        await _a.SendFileAsync(src, "");
        await Until(_b, t => t.State == TransferState.Done);
        var expected = File.ReadAllBytes(src);
        // The first 100 000 bytes were already on B and are not sent again, so they keep the 7s.
        Array.Fill(expected, (byte)7, 0, 100_000);
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(DirB, "part.bin")));
    }

    [Fact]
    public async Task CancelStopsBothEnds()
    {
        // Replies to A are delayed by 2 ms and only 2 chunks travel at once, so the 8 MB transfer
        // is still running when it is cancelled.
        Wire(2);
        _a.ChunksInFlight = 2;
        var src = Source("slow.bin", 8_000_000);
        await _a.SendFileAsync(src, "");
        var incoming = await Until(_b, t => t.Transferred > 0);
        var outgoing = _a.Items.Single();
        _a.Cancel(outgoing.Id);
        await Until(_b, t => t.State == TransferState.Cancelled);
        Assert.Equal(TransferState.Cancelled, outgoing.State);
        // This lets late chunks land before the size is checked.
        await Task.Delay(100);
        Assert.True(new FileInfo(incoming.LocalPath).Length < 8_000_000);
    }

    [Fact]
    public async Task RemoteFolderIsMadeListedAndDeleted()
    {
        Directory.CreateDirectory(DirB);
        File.WriteAllText(Path.Combine(DirB, "a.txt"), "hello");
        var made = Path.Combine(DirB, "made");
        Assert.Equal((true, ""), await _a.RemoteOpAsync(FileOp.MkDir, made));

        var (ok, _, path, entries) = await _a.ListRemoteAsync(DirB);
        Assert.True(ok);
        Assert.Equal(DirB, path);
        // Folders come before files; a folder's size is 0.
        Assert.Equal([("made", true, 0L), ("a.txt", false, 5L)], entries.Select(e => (e.Name, e.IsDir, e.Size)));

        Assert.Equal((true, ""), await _a.RemoteOpAsync(FileOp.Delete, made));
        // A second delete of the same folder fails.
        var (gone, error) = await _a.RemoteOpAsync(FileOp.Delete, made);
        Assert.False(gone);
        Assert.Contains("Not found", error);
    }

    [Fact]
    public async Task HostWithFilesOffRefusesListingAndPull()
    {
        // Every message sent to the host is answered with a refusal.
        Wire(0, m => FileTransferEngine.Refusal(m, "File transfer is off."));
        Assert.Equal((false, "File transfer is off."), (await _a.ListRemoteAsync("/")) is var l ? (l.ok, l.error) : default);
        // A refused pull throws, carrying the host's text.
        var ex = await Assert.ThrowsAsync<IOException>(() => _a.PullFileAsync("/x", DirA));
        Assert.Equal("File transfer is off.", ex.Message);
    }
}
