namespace TaltaVo.Services;

/// <summary>The local clipboard where no Win32 clipboard is reached; the program sets one
/// through <see cref="ClipboardSync.Backend"/>.</summary>
public interface IClipboardBackend
{
    Task<string?> GetTextAsync();
    Task SetTextAsync(string text);
}
