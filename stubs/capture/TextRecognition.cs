// Stands in for Windows text recognition (OCR of a screen crop), which is not in this build.
namespace TaltaVo.Capture;

public static class TextRecognition
{
    public static bool Available => false;

    public static string Recognize(byte[] bgra, int w, int h, int stride) =>
        throw new PlatformNotSupportedException("text recognition is not in this build");
}
