using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using TaltaVo.Core.Codec;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

/// <summary>
/// One end of a session's file channel (type-9 messages), the same on the viewer and the host.
/// A sender offers a file, the receiver accepts it from the length of a partial copy it already
/// has, chunks flow within the item's window as the receiver acknowledges them, and the receiver
/// reports Done once every byte is on disk. Outgoing transfers run one at a time.
/// </summary>
public sealed class FileTransferEngine(Func<byte[], CancellationToken, ValueTask> send, string downloadDir) : IDisposable
{
    const int ChunkSize = 64 * 1024;
    const string ClipToken = "%HLXCLIP%";
    const string Closed = "The connection closed.";

    readonly ConcurrentDictionary<uint, TransferItem> _live = new();            // by id, until finished
    readonly ConcurrentDictionary<uint, TaskCompletionSource<byte[]?>> _asks = new();   // listing and folder ops
    readonly ConcurrentDictionary<uint, (string dir, string remoteDir, TaskCompletionSource<string> offered)> _pulls = new();
    readonly List<TransferItem> _items = [];
    readonly SemaphoreSlim _turn = new(1, 1);
    readonly CancellationTokenSource _cts = new();
    // Both ends number their own transfers; a random start keeps the two series apart.
    uint _next = (uint)Random.Shared.Next();

    /// <summary>Chunks an outgoing transfer may have unacknowledged.</summary>
    public int ChunksInFlight { get; set; } = 32;

    /// <summary>A transfer started, moved on or ended. Progress is reported a few times a second.</summary>
    public event Action<TransferItem>? Changed;
    public event Action<string>? Log;

    /// <summary>Every transfer of this session, oldest first, until ClearFinished.</summary>
    public IReadOnlyList<TransferItem> Items { get { lock (_items) return _items.ToList(); } }

    /// <summary>The folder %HLXCLIP% stands for: where files sent for the clipboard land.</summary>
    static string ClipDir => Path.Combine(Path.GetTempPath(), "TaltaVo", "clip");

    /// <summary>
    /// Expands %HLXCLIP% and turns the other side's separators into this system's, e.g.
    /// "%HLXCLIP%\ab12" gives "/tmp/TaltaVo/clip/ab12" on Linux.
    /// </summary>
    public static string ResolveDir(string dir)
    {
        // The token is matched in any case and only at the start, so "%hlxclip%\x" expands but
        // "a\%HLXCLIP%" does not.
        if (dir.StartsWith(ClipToken, StringComparison.OrdinalIgnoreCase)) dir = ClipDir + dir[ClipToken.Length..];
        // Backslashes become '/' only on systems whose separator is '/'; on Windows the path is
        // returned as it is.
        return Path.DirectorySeparatorChar == '/' ? dir.Replace('\\', '/') : dir;
    }

    /// <summary>A folder of this machine, folders first; "" lists the user's home.</summary>
    public static (bool ok, string error, string path, List<DirEntry> entries) ListLocal(string dir)
    {
        try
        {
            // GetFullPath gives the folder an absolute form, and that form is what gets sent back
            // as the listed path.
            var full = Path.GetFullPath(dir.Length == 0 ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : ResolveDir(dir));
            // AttributesToSkip = 0 lists hidden and system entries too, which the default options
            // leave out. IgnoreInaccessible drops entries that cannot be read instead of failing
            // the whole listing.
            var entries = new DirectoryInfo(full).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Select(i => new DirEntry(i.Name, i is DirectoryInfo, i is FileInfo { Exists: true } f ? f.Length : 0, i.LastWriteTime))
                .OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Folders report size 0. On failure the requested dir is returned unchanged together
            // with the exception's message.
            return (true, "", full, entries);
        }
        catch (Exception ex) { return (false, ex.Message, dir, []); }
    }

    /// <summary>
    /// The reply of a host with file transfer switched off to one request, so the asker's wait
    /// ends with the error; null for messages that need no reply.
    /// </summary>
    public static byte[]? Refusal(ReadOnlyMemory<byte> request, string error)
    {
        // An empty request gets no reply, just as HandleAsync ignores an empty message.
        if (request.IsEmpty) return null;
        // The op is read with a second reader because this one is already positioned past the op,
        // at the id.
        var r = new FileWire.Reader(request).SkipOp();
        return new FileWire.Reader(request).Op switch
        {
            FileOp.Offer or FileOp.Pull => Msg(FileOp.Reject, r.U32()).Str(error).End(),
            FileOp.ListDir => DirList(r.U32(), (false, error, r.Str(), [])),
            FileOp.MkDir or FileOp.Delete => OpResult(r.U32(), false, error),
            _ => null,
        };
    }

    /// <summary>A folder of the other side, as ListLocal gives it there.</summary>
    public async Task<(bool ok, string error, string path, List<DirEntry> entries)> ListRemoteAsync(string dir)
    {
        // Without a reply (the engine was disposed), the result reads as the connection having
        // closed.
        if (await AskAsync(FileOp.ListDir, dir) is not { } r) return (false, Closed, dir, []);
        bool ok = r.U8() != 0; string error = r.Str(), path = r.Str();
        // The capacity is capped at 4096 so a large count in the message cannot force a big
        // allocation. Entries are read until the message ends, not up to the count.
        var entries = new List<DirEntry>((int)Math.Min(r.U32(), 4096));
        while (r.HasMore)
            entries.Add(new DirEntry(r.Str(), r.U8() != 0, r.I64(), new DateTime(r.I64(), DateTimeKind.Utc).ToLocalTime()));
        return (ok, error, path, entries);
    }

    /// <summary>MkDir or Delete on the other side.</summary>
    public async Task<(bool ok, string error)> RemoteOpAsync(FileOp op, string path)
    {
        if (await AskAsync(op, path) is not { } r) return (false, Closed);
        return (r.U8() != 0, r.Str());
    }

    /// <summary>Queues a file for the other side; it lands in remoteDir there ("" for its download folder).</summary>
    public Task SendFileAsync(string localPath, string remoteDir)
    {
        Queue(localPath, remoteDir, Interlocked.Increment(ref _next));
        return Task.CompletedTask;
    }

    /// <summary>Asks the other side for a file; returns once it is on its way, throws when refused.</summary>
    public async Task PullFileAsync(string remotePath, string localDir)
    {
        // The pull's id becomes the id of the offer that answers it, which is how OfferedAsync
        // finds this entry.
        var id = Interlocked.Increment(ref _next);
        var offered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cut = remotePath.LastIndexOfAny(['\\', '/']);
        // The remote folder is the path up to its last separator. "C:\a\b.txt" gives "C:\a",
        // "/b.txt" gives "/" (cut 0 keeps the root), and "b.txt" gives "".
        _pulls[id] = (localDir, cut > 0 ? remotePath[..cut] : remotePath[..(cut + 1)], offered);
        await Tell(Msg(FileOp.Pull, id).Str(remotePath).End());
        var error = await offered.Task.ConfigureAwait(false);
        if (error.Length > 0) throw new IOException(error);
    }

    /// <summary>
    /// Sends files and folders (as their files) into the other side's %HLXCLIP%\id folder and
    /// waits for them; returns the names of the items that arrived whole.
    /// </summary>
    public async Task<List<string>> SendClipboardAsync(IEnumerable<string> files, string id, CancellationToken ct, Action<long, long> progress)
    {
        // The "\" separator is turned into '/' by the receiver's ResolveDir where that system
        // needs it.
        var clip = ClipToken + "\\" + id;
        var batch = new List<(string name, List<TransferItem> items)>();
        foreach (var f in files)
        {
            var name = Path.GetFileName(f.TrimEnd('\\', '/'));
            var items = Directory.Exists(f)
                ? Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories).Select(file =>
                  {
                      // Files inside the folder keep their subfolders. "pics\a\1.png" lands in
                      // clip\pics\a, and files directly in pics land in clip\pics.
                      var rel = Path.GetRelativePath(f, Path.GetDirectoryName(file)!);
                      return Queue(file, rel == "." ? Path.Combine(clip, name) : Path.Combine(clip, name, rel), Interlocked.Increment(ref _next));
                  }).ToList()
                : [Queue(f, clip, Interlocked.Increment(ref _next))];
            batch.Add((name, items));
        }
        var all = batch.SelectMany(b => b.items).ToList();
        long total = all.Sum(t => t.Size);
        void Tick() => progress(all.Sum(i => i.Transferred), total);
        // Only this batch's items trigger a report; other transfers also raise Changed.
        void Moved(TransferItem t) { if (all.Contains(t)) Tick(); }
        Changed += Moved;
        try
        {
            // Cancelling the token cancels every item. Finish always completes Finished, so
            // WhenAll returns either way.
            using (ct.Register(() => all.ForEach(t => Cancel(t.Id))))
                await Task.WhenAll(all.Select(t => t.Finished.Task)).ConfigureAwait(false);
        }
        finally { Changed -= Moved; }
        Tick();   // small batches can end before the first report
        // A folder with no files counts as not arrived. A name is listed only when all of its
        // files ended Done.
        return batch.Where(b => b.items.Count > 0 && b.items.All(t => t.State == TransferState.Done)).Select(b => b.name).ToList();
    }

    /// <summary>Stops a queued or running transfer on both ends; a partial copy stays for a resume.</summary>
    public void Cancel(uint id)
    {
        // Finish succeeds once, so only the first Cancel sends the message. An empty text makes
        // the other side record Cancelled rather than Error.
        if (_live.TryGetValue(id, out var t) && Finish(t, TransferState.Cancelled, ""))
            Safe.Fire(Tell(Msg(FileOp.Cancel, id).Str("").End()), "files: cancel");
    }

    public void ClearFinished()
    {
        lock (_items) _items.RemoveAll(t => t.State is TransferState.Done or TransferState.Error or TransferState.Cancelled);
    }

    /// <summary>One type-9 message from the other side. Data is copied before this returns.</summary>
    public async Task HandleAsync(ReadOnlyMemory<byte> message, CancellationToken ct)
    {
        try
        {
            if (message.IsEmpty) return;
            // The op is read on its own reader, and the id is read after SkipOp.
            var op = new FileWire.Reader(message).Op;
            var r = new FileWire.Reader(message).SkipOp();
            var id = r.U32();
            _live.TryGetValue(id, out var t);
            switch (op)
            {
                case FileOp.Offer: await OfferedAsync(id, r).ConfigureAwait(false); break;
                // The Outgoing guard ignores messages whose id belongs to a transfer running the
                // other way.
                case FileOp.Accept when t is { Outgoing: true }:
                    var offset = r.I64();
                    // The byte after the offset tells whether the receiver can unpack ChunkZ. It
                    // is absent from a shorter Accept.
                    t.PeerZstd = r.HasMore && r.U8() != 0;
                    t.Accepted.TrySetResult((ulong)offset);
                    break;
                case FileOp.Reject:
                    var why = r.Str();
                    if (_pulls.TryRemove(id, out var pull)) pull.offered.TrySetResult(why.Length > 0 ? why : "Refused.");
                    else if (t is { Outgoing: true }) Finish(t, TransferState.Error, why);
                    break;
                case FileOp.Chunk or FileOp.ChunkZ when t is { Outgoing: false }:
                    var at = r.I64();
                    // -1 marks an unpacked chunk, whose unpacked size equals its wire length.
                    var raw = op == FileOp.ChunkZ ? (int)r.U32() : -1;
                    var data = r.Rest();
                    // The message memory is not kept past this call, so the bytes are copied into
                    // a pooled buffer. ReceiveAsync returns that buffer to the pool.
                    var buf = ArrayPool<byte>.Shared.Rent(data.Length);
                    data.CopyTo(buf);
                    t.Inbox.Writer.TryWrite(new InChunk(at, buf, data.Length, raw < 0 ? data.Length : raw, raw >= 0));
                    break;
                case FileOp.ChunkAck when t is { Outgoing: true }:
                    // Max keeps the acknowledged point from going backwards if acks arrive out of
                    // order. Each ack frees one window slot.
                    t.AckedUpTo = Math.Max(t.AckedUpTo, r.I64());
                    t.Transferred = t.AckedUpTo;
                    t.Window.Release();
                    Progress(t);
                    break;
                case FileOp.Done when t is { Outgoing: true }: Finish(t, TransferState.Done, ""); break;
                case FileOp.Cancel when t is not null:
                    var msg = r.HasMore ? r.Str() : "";
                    Finish(t, msg.Length > 0 ? TransferState.Error : TransferState.Cancelled, msg);
                    break;
                case FileOp.Pull:
                    var path = ResolveDir(r.Str());
                    // The pull's id is reused as the transfer id so the resulting Offer answers
                    // that pull. A missing file throws here and is refused.
                    try { Queue(path, "", id); }
                    catch (Exception ex) { await Tell(Msg(FileOp.Reject, id).Str(ex.Message).End()).ConfigureAwait(false); }
                    break;
                case FileOp.ListDir: await Tell(DirList(id, ListLocal(r.Str()))).ConfigureAwait(false); break;
                case FileOp.MkDir or FileOp.Delete:
                    var (ok, error) = LocalOp(op, ResolveDir(r.Str()));
                    await Tell(OpResult(id, ok, error)).ConfigureAwait(false);
                    break;
                case FileOp.DirList or FileOp.OpResult:
                    // A reply whose asker has already gone is dropped.
                    if (_asks.TryGetValue(id, out var ask)) ask.TrySetResult(message.ToArray());
                    break;
            }
        }
        catch (Exception ex) { Log?.Invoke("bad message: " + ex.Message); }
    }

    public void Dispose()
    {
        // _cts is cancelled first, so an AskAsync that registers after the loop below still ends
        // with null.
        _cts.Cancel();
        foreach (var t in _live.Values) Finish(t, TransferState.Cancelled, "");
        foreach (var a in _asks.Values) a.TrySetResult(null);
        foreach (var p in _pulls.Values) p.offered.TrySetResult(Closed);
    }

    static (bool ok, string error) LocalOp(FileOp op, string path)
    {
        try
        {
            if (op == FileOp.MkDir) Directory.CreateDirectory(path);
            else if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
            else return (false, $"Not found: {path}");
            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    static FileWire Msg(FileOp op, uint id) => FileWire.Begin(op).U32(id);

    static byte[] OpResult(uint id, bool ok, string error) => Msg(FileOp.OpResult, id).U8(ok ? (byte)1 : (byte)0).Str(error).End();

    static byte[] DirList(uint id, (bool ok, string error, string path, List<DirEntry> entries) l)
    {
        var w = Msg(FileOp.DirList, id).U8(l.ok ? (byte)1 : (byte)0).Str(l.error).Str(l.path).U32((uint)l.entries.Count);
        foreach (var e in l.entries)
            w.Str(e.Name).U8(e.IsDir ? (byte)1 : (byte)0).I64(e.Size).I64(e.Modified.ToUniversalTime().Ticks);
        return w.End();
    }

    /// <summary>Sends a request and waits for its reply, read past the id; null once disposed.</summary>
    async Task<FileWire.Reader?> AskAsync(FileOp op, string path)
    {
        var id = Interlocked.Increment(ref _next);
        var reply = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _asks[id] = reply;
        // This check comes after registering in _asks. A Dispose running concurrently therefore
        // either finds the entry or has already set the token.
        if (_cts.IsCancellationRequested) reply.TrySetResult(null);
        try
        {
            await Tell(Msg(op, id).Str(path).End()).ConfigureAwait(false);
            var m = await reply.Task.ConfigureAwait(false);
            if (m is null) return null;
            var r = new FileWire.Reader(m).SkipOp();
            // The caller's reader starts after the op and the id.
            r.U32();
            return r;
        }
        finally { _asks.TryRemove(id, out _); }
    }

    async Task Tell(byte[] m)
    {
        // A failed send is only logged; the transfer or request waiting on it is not ended here.
        try { await send(m, _cts.Token).ConfigureAwait(false); }
        catch (Exception ex) { Log?.Invoke("send failed: " + ex.Message); }
    }

    TransferItem Queue(string localPath, string remoteDir, uint id)
    {
        // FileInfo.Length throws when the file does not exist. For a Pull that exception becomes a
        // Reject.
        var full = Path.GetFullPath(localPath);
        var t = new TransferItem
        {
            Outgoing = true, Id = id, Name = Path.GetFileName(full), Size = new FileInfo(full).Length,
            LocalPath = full, RemoteDir = remoteDir, State = TransferState.Queued,
        };
        // The same id cannot be live twice; the caller gets the exception.
        if (!_live.TryAdd(id, t)) throw new IOException("Transfer id in use.");
        lock (_items) _items.Add(t);
        Fire(t);
        Safe.Fire(SendLoopAsync(t), "files: send");
        return t;
    }

    async Task SendLoopAsync(TransferItem t)
    {
        var token = t.Cts.Token;
        try
        {
            // This allows one outgoing transfer at a time. A transfer cancelled while still queued
            // just returns, because Cancel has already finished it.
            await _turn.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        try
        {
            await Tell(Msg(FileOp.Offer, t.Id).Str(t.Name).I64(t.Size).Str(t.RemoteDir).End()).ConfigureAwait(false);
            var offset = (long)await t.Accepted.Task.WaitAsync(token).ConfigureAwait(false);
            if (offset > 0) Log?.Invoke($"{t.Name}: resuming at {offset} bytes");
            t.State = TransferState.Running;
            t.Transferred = t.AckedUpTo = t.LastRateBytes = offset;
            // Expected counts only the bytes sent this time. For a resume at 100 of 250 bytes it
            // is 150.
            t.Expected = t.Size - offset;
            // With 32 slots and 64 KiB chunks, at most 2 MiB is unacknowledged. The receiver acks
            // every chunk, and each ack frees a slot.
            t.Window = new SemaphoreSlim(ChunksInFlight, ChunksInFlight);
            Fire(t);
            using var fs = new FileStream(t.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = offset };
            using var codec = t.PeerZstd ? new TileCodec() : null;
            var buf = new byte[ChunkSize];
            var z = codec is null ? Array.Empty<byte>() : new byte[codec.MaxCompressedLength(ChunkSize)];
            for (var pos = offset; pos < t.Size;)
            {
                var clock = Stopwatch.GetTimestamp();
                await t.Window.WaitAsync(token).ConfigureAwait(false);
                t.WaitSecs += Stopwatch.GetElapsedTime(clock).TotalSeconds;
                clock = Stopwatch.GetTimestamp();
                // Reads stop at the offered Size, so a file that grew while sending is cut at the
                // length that was offered.
                var n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(ChunkSize, t.Size - pos)), token).ConfigureAwait(false);
                t.ReadSecs += Stopwatch.GetElapsedTime(clock).TotalSeconds;
                if (n == 0) throw new IOException("The file got shorter while it was being sent.");
                // Packed only when that is smaller.
                var zn = codec?.Encode(buf.AsSpan(0, n), z) ?? n;
                // A ChunkZ also carries the unpacked length, which the receiver checks the
                // unpacked data against.
                var m = zn < n
                    ? FileWire.Begin(FileOp.ChunkZ, zn + 24).U32(t.Id).I64(pos).U32((uint)n).Bytes(z.AsSpan(0, zn)).End()
                    : FileWire.Begin(FileOp.Chunk, n + 24).U32(t.Id).I64(pos).Bytes(buf.AsSpan(0, n)).End();
                t.WireBytes += m.Length;
                await send(m, token).ConfigureAwait(false);
                pos += n;
            }
            // The loop ending does not mean the file arrived; completion waits for the receiver's
            // Done, or for a cancel.
            await t.Finished.Task.ConfigureAwait(false);
            Log?.Invoke($"{t.Name}: {t.State}, {t.Expected} bytes as {t.WireBytes} on the wire, read {t.ReadSecs:0.00} s, window wait {t.WaitSecs:0.00} s");
        }
        catch (Exception ex)
        {
            // Finish is false when the transfer already ended (for example, a cancel tripped the
            // token), and then no second Cancel is sent.
            if (Finish(t, TransferState.Error, ex.Message)) await Tell(Msg(FileOp.Cancel, t.Id).Str(ex.Message).End()).ConfigureAwait(false);
        }
        finally { _turn.Release(); }
    }

    async Task OfferedAsync(uint id, FileWire.Reader r)
    {
        var (name, size, dir) = (r.Str(), r.I64(), r.Str());
        // An offer with the id of one of our pulls is that pull's answer and goes to the pull's
        // local folder. A plain offer leaves the tuple default, with offered null.
        _pulls.TryRemove(id, out var pull);
        var error = "";
        try
        {
            // Only the last name part is kept, so folder parts in the offer cannot choose where
            // the file goes. Backslashes are changed first because Linux treats them as ordinary
            // characters.
            name = Path.GetFileName(name.Replace('\\', '/'));
            if (name is "" or "." or ".." || size < 0) throw new InvalidDataException("Bad file offer.");
            // Path.Combine returns a rooted second part as it is, so an expanded %HLXCLIP% folder
            // replaces downloadDir.
            var target = pull.offered is null ? Path.Combine(downloadDir, ResolveDir(dir)) : pull.dir;
            Directory.CreateDirectory(target);
            var path = Path.Combine(target, name);
            var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            // A shorter copy already there is resumed; anything else is overwritten.
            var have = fs.Length < size ? fs.Length : 0;
            fs.SetLength(have);
            fs.Position = have;
            var t = new TransferItem
            {
                Id = id, Name = name, Size = size, LocalPath = path, RemoteDir = pull.remoteDir ?? "", State = TransferState.Running,
                Transferred = have, LastRateBytes = have, Stream = fs,
                Inbox = Channel.CreateUnbounded<InChunk>(new UnboundedChannelOptions { SingleReader = true }),
            };
            if (!_live.TryAdd(id, t)) { fs.Dispose(); throw new IOException("Transfer id in use."); }
            lock (_items) _items.Add(t);
            if (have > 0) Log?.Invoke($"{name}: resuming at {have} bytes");
            Fire(t);
            // The trailing 1 tells the sender that packed chunks can be read here. Chunks that
            // arrive before the writer starts wait in the unbounded inbox.
            await Tell(Msg(FileOp.Accept, id).I64(have).U8(1).End()).ConfigureAwait(false);
            t.Writer = Task.Run(() => ReceiveAsync(t));
        }
        catch (Exception ex)
        {
            error = ex.Message;
            await Tell(Msg(FileOp.Reject, id).Str(error).End()).ConfigureAwait(false);
        }
        // A pull's caller gets "" on success or the reason for the refusal.
        pull.offered?.TrySetResult(error);
    }

    /// <summary>Writes an incoming transfer's chunks in order, acknowledging each one.</summary>
    async Task ReceiveAsync(TransferItem t)
    {
        var token = t.Cts.Token;
        try
        {
            using var codec = new TileCodec();
            while (t.Transferred < t.Size)
            {
                var c = await t.Inbox.Reader.ReadAsync(token).ConfigureAwait(false);
                try
                {
                    // Chunks must arrive in order and exactly fill the offered size. Any gap,
                    // overlap or overrun ends the transfer with an error.
                    if (c.Offset != t.Transferred || c.Raw > t.Size - t.Transferred)
                        throw new InvalidDataException("A chunk arrived out of place.");
                    if (!c.Packed) await t.Stream.WriteAsync(c.Data.AsMemory(0, c.Length), token).ConfigureAwait(false);
                    else
                    {
                        var raw = ArrayPool<byte>.Shared.Rent(c.Raw);
                        try
                        {
                            if (codec.Decode(c.Data.AsSpan(0, c.Length), raw.AsSpan(0, c.Raw)) != c.Raw)
                                throw new InvalidDataException("A packed chunk did not unpack to its size.");
                            await t.Stream.WriteAsync(raw.AsMemory(0, c.Raw), token).ConfigureAwait(false);
                        }
                        finally { ArrayPool<byte>.Shared.Return(raw); }
                    }
                }
                finally { ArrayPool<byte>.Shared.Return(c.Data); }
                // Transferred counts unpacked bytes and WireBytes counts bytes as sent, so their
                // ratio shows the packing gain.
                t.Transferred += c.Raw;
                t.WireBytes += c.Length;
                await Tell(Msg(FileOp.ChunkAck, t.Id).I64(t.Transferred).End()).ConfigureAwait(false);
                Progress(t);
            }
            await t.Stream.DisposeAsync().ConfigureAwait(false);
            if (Finish(t, TransferState.Done, "")) await Tell(Msg(FileOp.Done, t.Id).End()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (Finish(t, TransferState.Error, ex.Message)) await Tell(Msg(FileOp.Cancel, t.Id).Str(ex.Message).End()).ConfigureAwait(false);
        }
        finally { await t.Stream.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>Ends a transfer once; false when it had already ended.</summary>
    bool Finish(TransferItem t, TransferState state, string message)
    {
        // The pair form removes the entry only if it still maps to this same item, and that is
        // what makes ending a transfer happen exactly once.
        if (!_live.TryRemove(new KeyValuePair<uint, TransferItem>(t.Id, t))) return false;
        t.State = state;
        t.Message = message;
        // Cancelling the item's token stops its send or receive loop.
        t.Cts.Cancel();
        if (state == TransferState.Error) Log?.Invoke($"{t.Name}: {message}");
        Fire(t);
        t.Finished.TrySetResult(state == TransferState.Done);
        return true;
    }

    /// <summary>Updates the rate about once a second and tells listeners at most five times a second.</summary>
    void Progress(TransferItem t)
    {
        var now = t.Clock.Elapsed;
        if (now - t.LastRateAt >= TimeSpan.FromSeconds(1))
        {
            // 3,000,000 bytes over the last 1.5 s gives 2,000,000 bytes per second.
            t.BytesPerSecond = (t.Transferred - t.LastRateBytes) / (now - t.LastRateAt).TotalSeconds;
            (t.LastRateBytes, t.LastRateAt) = (t.Transferred, now);
        }
        // Reports come at most every 200 ms, so at most five a second; the rate above is still
        // updated.
        if (now - t.LastFireAt < TimeSpan.FromMilliseconds(200)) return;
        t.LastFireAt = now;
        Fire(t);
    }

    void Fire(TransferItem t) => Safe.Invoke(() => Changed?.Invoke(t), "files: changed");
}
