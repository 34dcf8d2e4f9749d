using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// The relay's UDP "what is my public address" exchange, on the relay's port. A request is sent in
/// two forms, text ("HLXE hexnonce") and binary ("HLXB" + nonce); the relay answers either with
/// "HLXR hexnonce address:port" (text) or "HLXA" + nonce + port (u16 BE) + address bytes (binary).
/// </summary>
public static class UdpEcho
{
    public static (byte[] text, byte[] binary) Requests(byte[] nonce16) =>
        (Encoding.ASCII.GetBytes("HLXE " + Convert.ToHexString(nonce16)), [.. "HLXB"u8, .. nonce16]);

    /// <summary>The relay's answer to a request: the same form, naming where it came from.</summary>
    public static byte[]? Answer(byte[] request, IPEndPoint from)
    {
        if (request.Length == 20 && request.AsSpan(0, 4).SequenceEqual("HLXB"u8))
        {
            var ip = from.Address.GetAddressBytes();
            var reply = new byte[4 + 16 + 2 + ip.Length];
            "HLXA"u8.CopyTo(reply);
            request.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), (ushort)from.Port);
            ip.CopyTo(reply, 22);
            return reply;
        }
        var text = Encoding.ASCII.GetString(request);
        return text.StartsWith("HLXE ") && text.Length == 37
            ? Encoding.ASCII.GetBytes("HLXR " + text[5..] + " " + from)
            : null;
    }

    /// <summary>The endpoint the relay saw, or null when the datagram is not an answer to this nonce.</summary>
    public static IPEndPoint? Parse(byte[] datagram, byte[] nonce)
    {
        if (datagram.Length >= 26 && datagram.AsSpan(0, 4).SequenceEqual("HLXA"u8))
        {
            if (!datagram.AsSpan(4, 16).SequenceEqual(nonce)) return null;
            int port = BinaryPrimitives.ReadUInt16BigEndian(datagram.AsSpan(20));
            int len = datagram.Length - 22;
            return len is 4 or 16 ? new IPEndPoint(new IPAddress(datagram.AsSpan(22, len)), port) : null;
        }
        var parts = Encoding.ASCII.GetString(datagram).Split(' ');
        return parts.Length == 3 && parts[0] == "HLXR"
            && string.Equals(parts[1], Convert.ToHexString(nonce), StringComparison.OrdinalIgnoreCase)
            && IPEndPoint.TryParse(parts[2], out var ep) ? ep : null;
    }
}
