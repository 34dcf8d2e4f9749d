using System.Text;
using QRCoder;

namespace TaltaVo.App;

/// <summary>QR codes for the two-step setup: QRCoder's module matrix, drawn as path data.</summary>
public static class QrCode
{
    /// <summary>The modules of <paramref name="text"/>'s code at error correction 'L', 'M', 'Q' or
    /// 'H', quiet zone included; true is dark.</summary>
    public static bool[,] Encode(string text, char level)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, Enum.Parse<QRCodeGenerator.ECCLevel>(level.ToString()));
        var rows = data.ModuleMatrix;
        var m = new bool[rows.Count, rows.Count];
        for (int y = 0; y < rows.Count; y++)
            for (int x = 0; x < rows.Count; x++)
                m[y, x] = rows[y][x];
        return m;
    }

    /// <summary>One unit square per dark module, for a filled Path.</summary>
    public static string ToPathData(bool[,] m)
    {
        var sb = new StringBuilder();
        for (int y = 0; y < m.GetLength(0); y++)
            for (int x = 0; x < m.GetLength(1); x++)
                if (m[y, x]) sb.Append($"M{x},{y}h1v1h-1z");
        return sb.ToString();
    }
}
