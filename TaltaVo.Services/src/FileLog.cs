using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TaltaVo.Services;

/// <summary>
/// Local log, one file per day. Also written to stdout on Android.
/// </summary>
public static class FileLog
{
    static readonly object Gate = new();

    /// <summary>Where the logs go (HlxPaths.LogDir).</summary>
    static string Dir => HlxPaths.LogDir;

    /// <summary>The folder, for a "show the logs" control somewhere.</summary>
    public static string Directory => Dir;

    static bool _cleaned;

    /// <summary>File-name prefix for the daily log files.</summary>
    public static string Prefix { get; set; } = "taltavo";

    public static void Write(string line)
    {
        if (OperatingSystem.IsAndroid())
            try { Console.WriteLine($"TaltaVo {line}"); } catch { }
        try
        {
            // One lock serialises folder creation, cleanup and appends across threads of this
            // process.
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Dir);
                // Cleanup runs once per process, on the first successful entry into the lock; the
                // flag is set first, so a failing cleanup is never retried.
                if (!_cleaned) { _cleaned = true; Cleanup();
                    if (HlxPaths.MigrationNote.Length > 0)           // breadcrumb where the old name's logs went
                        File.AppendAllText(Path.Combine(Dir, $"{Prefix}-{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:HH:mm:ss.fff} data folder renamed: {HlxPaths.MigrationNote}{Environment.NewLine}"); }
                // The file name is rebuilt from the clock on every call, so a write after midnight
                // starts the next day's file without any rollover step.
                File.AppendAllText(Path.Combine(Dir, $"{Prefix}-{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { }    // a log that fails must not break the app
    }

    static void Cleanup()                       // drop anything older than a week
    {
        // Age goes by last write time, not by the date in the name, and any .log file in the
        // folder is deleted, whatever its prefix.
        try { foreach (var f in System.IO.Directory.GetFiles(Dir, "*.log"))
                  if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)) File.Delete(f); }
        catch { }
    }
}

/// <summary>
/// A transfer, in either direction.
/// </summary>
public sealed class TransferItem
{
    public bool Outgoing { get; init; }
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public long Transferred { get; set; }
    public TransferState State { get; set; }
    public string LocalPath { get; set; } = "";            // what you are sharing, or where the file lands
    public string RemoteDir { get; init; } = "";           // sharing only: where the other side files it
    public string Message { get; set; } = "";

    /// <summary>Transfer ID.</summary>
    public uint Id { get; init; }

    // Rate bookkeeping: a running clock and the last sample taken from it.
    internal readonly Stopwatch Clock = Stopwatch.StartNew();
    internal long LastRateBytes;
    internal TimeSpan LastRateAt;
    public double BytesPerSecond { get; set; }
    /// <summary>
    /// An empty transfer counts as complete; otherwise the ratio is clamped, so overshoot still
    /// reads 1.
    /// </summary>
    public double Progress => Size > 0 ? Math.Clamp((double)Transferred / Size, 0, 1) : 1;
    /// <summary>
    /// No estimate below 1 byte per second or once everything is sent; for example 6,000,000 bytes
    /// left at 50,000 B/s gives "2:00", and an hour or more shows its hours, as "1:40:00".
    /// </summary>
    public string Eta => BytesPerSecond > 1 && Size > Transferred && TimeSpan.FromSeconds((Size - Transferred) / BytesPerSecond) is var left
        ? (left.TotalHours >= 1 ? $"{(int)left.TotalHours}:{left:mm\\:ss}" : left.ToString(@"m\:ss")) : "";

    // — wire state —
    internal SemaphoreSlim Window = new(4, 4);
    /// <summary>
    /// Accept is signalled with continuations moved off the setting thread, as with Finished.
    /// </summary>
    internal readonly TaskCompletionSource<ulong> Accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Set when the receiver reports it finished. RunContinuationsAsynchronously so the
    // continuations never run on the thread that sets it.
    internal readonly TaskCompletionSource<bool> Finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal long AckedUpTo;
    internal long Expected;                      // bytes, promised by the peer's accept
    internal FileStream Stream;
    internal readonly CancellationTokenSource Cts = new();
    // zstd: per-transfer codec state and meters.
    internal bool PeerZstd; internal long WireBytes; internal double ReadSecs, WaitSecs;
    // receive: chunks queued for a writer task per transfer
    internal System.Threading.Channels.Channel<InChunk> Inbox;
    internal Task Writer;
    internal TimeSpan LastFireAt;
}

/// <summary>One received chunk on its way to disk.</summary>
readonly record struct InChunk(long Offset, byte[] Data, int Length, int Raw, bool Packed,
                               bool Done = false, bool Ok = false, string Message = "");
