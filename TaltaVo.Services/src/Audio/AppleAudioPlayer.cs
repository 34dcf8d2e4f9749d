/*
 * Plays 16-bit stereo PCM by writing it into a ring that an AudioToolbox output queue drains on
 * its own thread. The constructor creates the queue with a static unmanaged callback and a
 * GCHandle to this instance as user data. It then fills three buffers from the ring, enqueues them
 * and starts the queue. Each time the queue finishes a buffer, OnBufferDone refills it from the
 * ring and enqueues it again. Dispose sets the stop flag before stopping and disposing the queue,
 * so callbacks stop recycling buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace TaltaVo.Services.Audio;

/// <summary>Plays the audio stream on Apple platforms through an AudioToolbox output queue.</summary>
public sealed class AppleAudioPlayer : IAudioPlayer, IDisposable
{
    private const string AT = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    /// <summary>
    /// Worked out as 960 frames × 2 channels × 2 bytes = 3840 bytes per queue buffer, which Fill
    /// views as 1920 shorts.
    /// </summary>
    private const int BufferBytes = AudioPlatform.FrameSamples * AudioPlatform.Channels * sizeof(short);   // 20 ms of 48 kHz 16-bit stereo

    /// <summary>
    /// Field order and types follow AudioToolbox's stream description struct, because it is handed
    /// over by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StreamDescription
    {
        public double SampleRate;
        public uint FormatId, FormatFlags, BytesPerPacket, FramesPerPacket;
        public uint BytesPerFrame, ChannelsPerFrame, BitsPerChannel, Reserved;
    }
    /// <summary>
    /// Mirrors the head of the buffer struct AudioToolbox allocates; only Data and ByteSize are
    /// touched, through the raw buffer pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct QueueBuffer
    {
        public uint Capacity;
        public nint Data;
        public uint ByteSize;
        public nint UserData;
        public uint PacketDescriptionCapacity;
        public nint PacketDescriptions;
        public uint PacketDescriptionCount;
    }

    /// <summary>
    /// The callback receives the user data, the queue and the finished buffer, matching
    /// OnBufferDone's parameters.
    /// </summary>
    [DllImport(AT)] private static extern unsafe int AudioQueueNewOutput(StreamDescription* format,
        delegate* unmanaged<nint, nint, nint, void> callback, nint userData, nint runLoop, nint runLoopMode, uint flags, nint* queue);
    [DllImport(AT)] private static extern unsafe int AudioQueueAllocateBuffer(nint queue, uint size, nint* buffer);
    [DllImport(AT)] private static extern int AudioQueueEnqueueBuffer(nint queue, nint buffer, uint packetDescriptions, nint descriptions);
    [DllImport(AT)] private static extern int AudioQueueStart(nint queue, nint startTime);
    [DllImport(AT)] private static extern int AudioQueueStop(nint queue, byte immediate);
    [DllImport(AT)] private static extern int AudioQueueDispose(nint queue, byte immediate);

    public static bool Available
        => OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst();

    private nint _queue;
    private GCHandle _self;
    private PcmRing? _source;
    /// <summary>
    /// Written by Dispose and read by the callback on AudioToolbox's thread, hence volatile.
    /// </summary>
    private volatile bool _stopped;

    /// <summary>Opens an output queue of three buffers that pull from the ring on AudioToolbox's own thread.</summary>
    public unsafe AppleAudioPlayer()
    {
        // Capacity in samples: 48000 × 2 / 5 = 19200 interleaved samples, i.e. 9600 frames of
        // stereo.
        _source = new PcmRing(AudioPlatform.Rate * AudioPlatform.Channels / 5);   // 200 ms
        // The static callback gets this handle back as user data and resolves the instance from
        // it; it is freed in Dispose, or below if the queue cannot be created.
        _self = GCHandle.Alloc(this);
        var format = new StreamDescription
        {
            SampleRate = AudioPlatform.Rate, FormatId = 0x6C70636D /* 'lpcm' */, FormatFlags = 0xC /* signed, packed */,
            BytesPerPacket = 4, FramesPerPacket = 1, BytesPerFrame = 4, ChannelsPerFrame = AudioPlatform.Channels, BitsPerChannel = 16,
        };
        nint queue;
        // Any non-zero status is failure; the handle is freed here because a constructor that
        // throws leaves no object for Dispose to run on.
        if (AudioQueueNewOutput(&format, &OnBufferDone, GCHandle.ToIntPtr(_self), 0, 0, 0, &queue) != 0)
        {
            _self.Free();
            throw new InvalidOperationException("no audio output queue");
        }
        _queue = queue;
        // Three buffers stay in circulation: each is filled and enqueued before the start, and the
        // callback re-enqueues whichever one finishes.
        for (int i = 0; i < 3; i++)
        {
            nint buffer;
            AudioQueueAllocateBuffer(queue, BufferBytes, &buffer);
            Fill((QueueBuffer*)buffer);
            AudioQueueEnqueueBuffer(queue, buffer, 0, System.IntPtr.Zero);
        }
        AudioQueueStart(queue, 0);
    }

    public void Play(ReadOnlySpan<short> pcm) => _source?.Write(pcm);

    private unsafe void Fill(QueueBuffer* b)
    {
        // BufferBytes / 2 = 1920 shorts; ByteSize is always set to the full 3840 bytes, whatever
        // the ring returned.
        _source?.Read(new Span<short>((void*)b->Data, BufferBytes / 2));
        b->ByteSize = (uint)BufferBytes;
    }

    /// <summary>
    /// Runs on AudioToolbox's thread; the catch-all keeps any exception from escaping an
    /// UnmanagedCallersOnly method.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void OnBufferDone(nint user, nint queue, nint buffer)
    {
        try
        {
            // Once stopped, a finished buffer is not re-enqueued, so the queue runs out of
            // buffers.
            if (GCHandle.FromIntPtr(user).Target is not AppleAudioPlayer me || me._stopped) return;
            me.Fill((QueueBuffer*)buffer);
            AudioQueueEnqueueBuffer(queue, buffer, 0, System.IntPtr.Zero);
        }
        catch { }
    }

    public void Dispose()
    {
        // A second Dispose returns here without touching the queue or the handle again.
        if (_stopped) return;
        _stopped = true;
        // Stop and dispose both pass 1 for immediate; the field is zeroed so nothing uses the
        // disposed queue.
        if (_queue != System.IntPtr.Zero) { AudioQueueStop(_queue, 1); AudioQueueDispose(_queue, 1); _queue = System.IntPtr.Zero; }
        if (_self.IsAllocated) _self.Free();
    }
}
