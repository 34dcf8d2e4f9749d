using System.Threading.Channels;
using TaltaVo.Capture;
using TaltaVo.Services.Audio;

namespace TaltaVo.Tests;

public class CaptureTests
{
    /// <summary>
    /// Pixels are in BGRA byte order; None is the all-zero pixel left where the mask skips a tile.
    /// </summary>
    static readonly byte[] Red = [0, 0, 255, 255], White = [255, 255, 255, 255], None = [0, 0, 0, 0];

    [Fact]
    public unsafe void YuvPaintGivesBgraForTheWholePictureOrOnlyTheMaskedTile()
    {
        // 4×2 picture: the left 2×2 block is BT.601 red (Y 81, Cb 90, Cr 240), the right one white.
        byte[] y = [81, 81, 235, 235, 81, 81, 235, 235], uv = [90, 240, 128, 128];
        // The 4×2 picture is split into 2×2 tiles, tile 0 on the left and tile 1 on the right. Bit
        // i of the mask selects tile i.
        byte[] Paint(byte[] mask)
        {
            var frame = new byte[4 * 2 * 4];
            // Cb and Cr share one interleaved row, so the V pointer starts one byte after U. The
            // frame stride is 4 pixels × 4 bytes = 16.
            fixed (byte* yp = y, up = uv)
                YuvPaint.Paint(yp, 4, 1, up, 4, 2, up + 1, 4, 2, 0, 0, 4, 2, 4, 2, mask, 2, frame, 16);
            return frame;
        }
        byte[] Row(params byte[][] px) => px.SelectMany(p => p).ToArray();

        // A null mask paints every tile.
        Assert.Equal(Row(Red, Red, White, White, Red, Red, White, White), Paint(null!));
        // Only bit 1 is set, so only the right tile is written and the left one keeps its zeros.
        Assert.Equal(Row(None, None, White, White, None, None, White, White), Paint([0b10]));
    }

    [Fact]
    public void HalfVideoUpscaleFillsOnlyTheMaskedTiles()
    {
        // A 2×2 half picture with pixels 1, 2, 3, 4 doubled into a 4×4 frame of 2×2 tiles.
        var half = new byte[16];
        // Only the blue byte of each half-size pixel is set, which is the byte read back below.
        for (int i = 0; i < 4; i++) half[i * 4] = (byte)(i + 1);
        int[] Blue(byte[] mask)
        {
            var frame = new byte[4 * 4 * 4];
            // Tiles are 2×2 in the 4×4 frame, so each half pixel becomes one whole tile. Mask
            // 0b0110 selects tiles 1 and 2.
            HalfVideo.Upscale(half, 2, 2, mask, 2, frame, 16, 4, 4);
            return Enumerable.Range(0, 16).Select(p => (int)frame[p * 4]).ToArray();
        }

        // Tiles 1 (top right) and 2 (bottom left).
        Assert.Equal([0, 0, 2, 2, 0, 0, 2, 2, 3, 3, 0, 0, 3, 3, 0, 0], Blue([0b0110]));
        // An empty mask array fills every tile.
        Assert.Equal([1, 1, 2, 2, 1, 1, 2, 2, 3, 3, 4, 4, 3, 3, 4, 4], Blue([]));
    }

    [Fact]
    public async Task AVoicePacketDecodesToOneFrameOfPcm()
    {
        var player = new CountingPlayer();
        // The factory is static and shared with other tests, so it is reset in the finally block.
        AudioPlatform.PlayerFactory = () => player;
        try
        {
            var packets = Channel.CreateUnbounded<byte[]>();
            using var sender = VoiceSender.Start(p => packets.Writer.WriteAsync(p), new ToneCapture());
            // The wait is bounded so that a sender that never emits fails the test instead of
            // hanging it.
            var packet = await packets.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

            using var receiver = AudioReceiver.TryCreate();
            receiver!.Push(packet);
            // One packet holds one frame: FrameSamples interleaved across Channels.
            Assert.Equal(AudioPlatform.FrameSamples * AudioPlatform.Channels, player.Samples);
            Assert.True(sender!.Level > 0);
        }
        finally { AudioPlatform.PlayerFactory = null; }
    }
}
