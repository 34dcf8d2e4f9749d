// Stand-in for the operating system's clipboard on a host without one the program can reach
// (a console host on Linux): the text lives in this process, so clipboard sync runs both ways.
using TaltaVo.Capture;

namespace TaltaVo.Services;

public sealed class StandInClipboard : IClipboardBackend
{
    volatile string? _text;

    public Task<string?> GetTextAsync() => Task.FromResult(_text);

    public Task SetTextAsync(string text)
    {
        _text = text;
        return Task.CompletedTask;
    }
}
