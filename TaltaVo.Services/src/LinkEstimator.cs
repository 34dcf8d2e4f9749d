/*
 * Turns periodic link samples (viewer receive rate, round-trip time, sent rate, stall fraction)
 * into a send bitrate target, TargetBps, that stays between MinBps and MaxBps. From that target it
 * derives byte budgets and a video bitrate. Update is called repeatedly and carries averages, a
 * slowly drifting minimum RTT and congestion streak counters from one call to the next.
 * Resolution, CodecFactor and VideoScale cap only the video bitrate and never feed back into
 * TargetBps.
 */
using System;

namespace TaltaVo.Services;

internal sealed class LinkEstimator
{
    public const double MinBps = 400_000;
    public readonly double MaxBps;
    public double TargetBps { get; private set; }
    public int StartFps => _direct ? 30 : 15;
    public int MinRttMs { get; private set; } = -1;
    private bool _startup = true;
    private readonly int _fps;
    private readonly bool _direct;
    private int _seconds, _limitedStreak, _queueStreak;

    public LinkEstimator(int fps, bool direct = false)
    {
        _fps = Math.Max(1, fps);
        _direct = direct;
        MaxBps = direct ? 800_000_000 : 150_000_000;
        TargetBps = direct ? 20_000_000 : 6_000_000;
    }

    /// <summary>
    /// Replaced by SetVideoSize. Until then it assumes roughly the 2560x1440 rate.
    /// </summary>
    private int _baseKbps = 3000;

    public int LastWidth { get; private set; }
    public int LastHeight { get; private set; }

    public void SetResolution(int width, int height)
    {
        LastWidth = width;
        LastHeight = height;
        SetVideoSize(width, height);
    }

    /// <summary>
    /// Interpolates piecewise-linearly through 1080p=2073, 1440p=3000 and 2160p=5000 kbps. For
    /// example, 1280x720 gives 2073*921600/2073600 ≈ 921 kbps, and the result is clamped to
    /// 600..8000.
    /// </summary>
    public void SetVideoSize(int width, int height)
    {
        double pixels = Math.Max(1, width * (double)height);
        double kbps = pixels <= 1920 * 1080.0
            ? 2073.0 * pixels / (1920 * 1080.0)
            : pixels <= 2560 * 1440.0
                ? 2073 + (pixels - 1920 * 1080.0) / (2560 * 1440.0 - 1920 * 1080.0) * 927
                : 3000 + (pixels - 2560 * 1440.0) / (3840.0 * 2160 - 2560 * 1440.0) * 2000;
        _baseKbps = (int)Math.Clamp(kbps, 600, 8000);
    }

    public double VideoScale { get; private set; } = 1;
    /// <summary>
    /// The threshold sits just above the 0.35 floor, so reaching the floor counts as at floor.
    /// </summary>
    public bool VideoAtFloor => VideoScale <= 0.36;

    /// <summary>
    /// Starting from 1, three severe calls give 0.6, 0.36, then the 0.35 floor. Each VideoCalm call
    /// recovers 10% at a time.
    /// </summary>
    public void VideoCongested(bool severe) => VideoScale = Math.Max(0.35, VideoScale * (severe ? 0.6 : 0.85));

    public void VideoCalm() => VideoScale = Math.Min(1, VideoScale * 1.10);

    private double _sentAvg = -1, _recvAvg = -1, _rttAvg = -1;

    public double CodecFactor { get; set; } = 1;

    public double FrameMs { get; set; }

    public double SentAvgBps => Math.Max(0, _sentAvg);
    public double RecvAvgBps => Math.Max(0, _recvAvg);
    public int RttAvgMs => (int)Math.Max(-1, _rttAvg);

    /// <summary>
    /// A negative average means no sample yet, so the first sample is taken as is.
    /// </summary>
    private static double Ewma(double avg, double v, double a) => avg < 0 ? v : avg * (1 - a) + v * a;

    public void Update(int viewerRecvBps, int rttMs, long sentBps, double stalledFraction)
    {
        if (rttMs >= 0)
        {
            MinRttMs = MinRttMs < 0 ? rttMs : Math.Min(MinRttMs, rttMs);
            // Lets the minimum creep 2% toward higher samples so it can follow a rising baseline.
            // For example, a minimum of 50 and a sample of 100 give ceil(49+2)=51.
            if (rttMs > MinRttMs) MinRttMs = (int)Math.Ceiling(MinRttMs * 0.98 + rttMs * 0.02);
            _rttAvg = Ewma(_rttAvg, rttMs, 0.35);
        }
        _sentAvg = Ewma(_sentAvg, sentBps, 0.4);
        if (viewerRecvBps > 0) _recvAvg = Ewma(_recvAvg, viewerRecvBps, 0.4);
        // Startup, which allows 1.5x growth on direct links, ends after more than ten calls or at
        // the first congestion signal.
        if (++_seconds > 10) _startup = false;
        // With almost nothing being sent the samples say nothing about capacity, so the target
        // only grows 3% and the streaks reset.
        if (_sentAvg < 50_000)
        {
            TargetBps = Math.Min(MaxBps, TargetBps * 1.03);
            _queueStreak = _limitedStreak = 0;
            return;
        }

        bool limited = _recvAvg > 0 && _recvAvg < _sentAvg * 0.75;
        // Queueing means the averaged RTT exceeds 1.5x the minimum plus 40 ms. With a 40 ms
        // minimum, that is above 100 ms.
        bool queued = _rttAvg > 0 && MinRttMs >= 0 && _rttAvg > MinRttMs * 1.5 + 40;
        _limitedStreak = limited ? _limitedStreak + 1 : 0;
        _queueStreak = queued ? _queueStreak + 1 : 0;
        if (limited || queued) _startup = false;

        double want;
        // A signal must persist for two consecutive calls before the target follows the receive
        // rate or drops 15%. A single bad sample only stops startup.
        if (_limitedStreak >= 2)
            want = _recvAvg * 0.95;
        else if (_queueStreak >= 2)
            want = TargetBps * 0.85;
        else if (stalledFraction > 0.5 && _recvAvg > 0)
            want = Math.Max(TargetBps, _recvAvg) * 1.12;
        else if (_sentAvg > TargetBps * 0.6)
            want = TargetBps * (_startup && _direct ? 1.5 : 1.2);
        else
            want = TargetBps * 1.04;
        // Caps any single cut at 25% of the previous target.
        want = Math.Max(want, TargetBps * 0.75);
        // Unless the receiver is the limit, the target never drops below 90% of what the viewer
        // actually receives.
        if (_recvAvg > 0 && _limitedStreak < 2) want = Math.Max(want, _recvAvg * 0.9);
        TargetBps = Math.Clamp(want, MinBps, MaxBps);
    }

    /// <summary>
    /// Bytes for one frame interval at the target rate with 60% headroom, using FrameMs when it is
    /// set and 1/fps otherwise. 6 Mbps at 30 fps gives 6e6/8/30*1.6 = 40000.
    /// </summary>
    public int LosslessBudgetBytes =>
        (int)Math.Max(12_000, TargetBps / 8 * (FrameMs > 0 ? FrameMs / 1000 : 1.0 / _fps) * 1.6);
    public int RefineChunkBytes => (int)Math.Max(16_000, TargetBps / 8 * 0.10);
    /// <summary>
    /// The smaller of 75% of the target and the resolution rate times 3 (6 when direct) times
    /// CodecFactor, then scaled. For example, 6 Mbps and 1080p give min(4500, 6219) = 4500 kbps.
    /// </summary>
    public int VideoKbps =>
        (int)Math.Max(300, Math.Min(TargetBps * 0.75 / 1000, _baseKbps * (_direct ? 6 : 3) * CodecFactor) * VideoScale);
}
