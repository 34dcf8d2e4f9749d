using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Side channels opened over an ordinary relayed connection.
/// </summary>
public static class Channels
{
    public const byte TypeClipboard = 7;
    public const byte TypeChat = 8;
    public const byte TypeFile = 9;
    public const byte TypeSession = 11;
    public const byte TypeTicket = 12;
    public const byte TypeAudio = 13;
    public const byte AudioOpus = 1;
    public const byte TypeVoice = 14;

    public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    public static string Text(ReadOnlySpan<byte> b) => Encoding.UTF8.GetString(b);
}

/// <summary>
/// A control message inside a session channel.
/// </summary>
public sealed class SessionMessage
{
    // JSON, deliberately: these are rare, latency does not matter, and a
    // packet you can read in a trace is worth the few bytes. Clipboard stays
    // raw because it carries image payloads.
    public string T { get; set; } = "";
    public int? Index { get; set; }
    public List<DisplayItem>? Items { get; set; }
    public int? Current { get; set; }
    public bool? Clipboard { get; set; }
    public bool? Files { get; set; }
    public bool? AllowRestart { get; set; }
    public bool? AllowBlockInput { get; set; }
    public bool? AllowPrivacy { get; set; }
    public bool? AllowDraw { get; set; }
    public bool? AllowVoice { get; set; }
    public List<int>? Points { get; set; }
    public bool? Service { get; set; }
    public bool? On { get; set; }
    public bool? Sound { get; set; }
    public string? HostName { get; set; }
    public string? Version { get; set; }
    public List<string>? Addresses { get; set; }
    public List<string>? Macs { get; set; }
    public List<string>? Names { get; set; }
    public int? Port { get; set; }
    public string? Name { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public List<TeamMember>? Members { get; set; }
    public string? Text { get; set; }
    /// <summary>Sent by the dialer when QUIC is available; the agent only upgrades when both are true.</summary>
    public bool? Quic { get; set; }
    /// <summary>The codecs this viewer can decode, in its order of preference.</summary>
    public List<int>? CodecList { get; set; }
    /// <summary>The viewer has asked for frames at half width and height.</summary>
    public bool? HalfVideo { get; set; }

    /// <summary>
    /// camelCase naming makes T go out as "t"; properties left null are not written at all.
    /// </summary>
    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>
    /// Any payload that is not valid JSON for this shape gives null rather than an exception.
    /// </summary>
    public static SessionMessage? Decode(ReadOnlySpan<byte> payload)
    {
        try
        {
            return JsonSerializer.Deserialize<SessionMessage>(payload, Options);
        }
        catch
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public const string Displays = "displays";
    public const string SwitchDisplay = "switchDisplay";
    public const string BlockInput = "blockInput";
    public const string Restart = "restart";
    public const string Restarting = "restarting";
    public const string Quality = "quality";
    public const string TerminalOpen = "termOpen";
    public const string TerminalIn = "termIn";
    public const string TerminalOut = "termOut";
    public const string TerminalClose = "termClose";
    public const string Capabilities = "caps";
    public const string Denied = "denied";
    /// <summary>Ask a session that started through the relay to try a direct path while both sides still agree.</summary>
    public const string DirectOffer = "direct";
    public const string PunchOffer = "punch";
    public const string PunchReply = "punchReply";
    public const string DeviceKeyMismatch = "devicekey";

    public const string Lock = "lock";
    /// <summary>The host should lock whenever this session ends, however it ends. False to stop.</summary>
    public const string LockOnEnd = "lockOnEnd";

    public const string ClipPaste = "clipPaste";
    public const string ClipQuery = "clipQuery";
    public const string ClipReady = "clipReady";
    public const string HealthQuery = "healthQuery";
    public const string Health = "health";

    public const string Team = "team";
    public const string ControlRequest = "ctlReq";
    public const string ControlAsk = "ctlAsk";
    public const string ControlGive = "ctlGive";
    public const string ControlDeny = "ctlDeny";
    public const string ControlDenied = "ctlDenied";
    /// <summary>A viewer's pointer position, relayed to the host's other viewers.</summary>
    public const string Pointer = "ptr";
    /// <summary>A line typed in the host's Messages window.</summary>
    public const string ChatFrom = "chatFrom";
    public const string InviteRequest = "inviteReq";

    public const string Invite = "invite";

    public const string FilesTicket = "filesTicket";

    public const string LowBandwidth = "lowBw";

    public const string Audio = "audio";

    /// <summary>A drawing on the host's screen.</summary>
    public const string Draw = "draw";
    /// <summary>Take this viewer's own drawings off the host's screen.</summary>
    public const string DrawClear = "drawClear";

    public const string TimeLeft = "timeLeft";
    public const string TimeUp = "timeUp";

    public const string Codecs = "codecs";

    public const string Voice = "voice";
    public const string PrintReady = "printReady";
    public const string Privacy = "privacy";
}

/// <summary>A member of a team, with their colour — so marks from two people on one screen
/// are told apart at a glance.</summary>
public sealed class TeamMember
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#2F8BFF";
}

public sealed class DisplayItem
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Primary { get; set; }
}

/// <summary>One entry in a host's folder listing.</summary>
public sealed record DirEntry(string Name, bool IsDir, long Size, DateTime Modified);

/// <summary>The binary encoding of the file channels' messages.</summary>
public sealed class FileWire
{
    private readonly ByteWriter _w;

    public FileWire() => _w = new ByteWriter(256);
    private FileWire(int capacity) => _w = new ByteWriter(capacity);

    /// <summary>Start a message.</summary>
    public static FileWire Begin(FileOp op)
    {
        var w = new FileWire();
        w._w.Byte((byte)op);
        return w;
    }

    public static FileWire Begin(FileOp op, int capacity)
    {
        var w = new FileWire(capacity);
        w._w.Byte((byte)op);
        return w;
    }

    public FileWire U8(byte v) { _w.Byte(v); return this; }
    public FileWire U32(uint v) { _w.U32(v); return this; }
    public FileWire U64(ulong v) { _w.U64(v); return this; }
    /// <summary>
    /// Signed values are written by their two's-complement bits, and Reader.I64 casts them back, so
    /// negative values such as -1 come through intact.
    /// </summary>
    public FileWire I64(long v) { _w.U64((ulong)v); return this; }

    public FileWire Str(string s)
    {
        // Strings carry a two-byte little-endian length prefix, so one string holds at most 65,535
        // UTF-8 bytes and a longer one throws rather than being cut short.
        var bytes = Encoding.UTF8.GetBytes(s ?? "");
        if (bytes.Length > ushort.MaxValue)
        {
            throw new InvalidDataException("string too long");
        }
        _w.U16((ushort)bytes.Length);
        _w.Bytes(bytes);
        return this;
    }

    public FileWire Bytes(ReadOnlySpan<byte> b) { _w.Bytes(b); return this; }
    public byte[] End() => _w.ToArray();

    public sealed class Reader
    {
        private readonly ReadOnlyMemory<byte> _m;
        private int _p;
        public Reader(ReadOnlyMemory<byte> m) => _m = m;

        /// <summary>
        /// The op is always the first byte; call SkipOp before reading fields so reads start after
        /// it.
        /// </summary>
        public FileOp Op => (FileOp)_m.Span[0];
        public Reader SkipOp() { _p = 1; return this; }

        public byte U8() => _m.Span[_p++];
        public uint U32() { var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_m.Span[_p..]); _p += 4; return v; }
        public ulong U64() { var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(_m.Span[_p..]); _p += 8; return v; }
        public long I64() => (long)U64();

        public string Str()
        {
            // The reader does not check lengths itself; a short or truncated message throws from
            // the span slice instead of reading past the end.
            var len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_m.Span[_p..]);
            _p += 2;
            var s = Encoding.UTF8.GetString(_m.Span.Slice(_p, len));
            _p += len;
            return s;
        }

        public ReadOnlyMemory<byte> Rest() => _m[_p..];
        public bool HasMore => _p < _m.Length;
    }

    private sealed class ByteWriter
    {
        private byte[] _buf;
        private int _len;

        public ByteWriter(int capacity = 256)
        {
            // The buffer starts at no fewer than 16 bytes, whatever capacity is asked for.
            _buf = new byte[Math.Max(16, capacity)];
        }

        private void Ensure(int n)
        {
            if (_len + n > _buf.Length)
            {
                // Grows by doubling, or straight to the size needed if that is larger, so one
                // large Bytes call is a single resize.
                Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
            }
        }

        public void Byte(byte b) { Ensure(1); _buf[_len++] = b; }

        public void U16(ushort v)
        {
            Ensure(2);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(_len), v);
            _len += 2;
        }

        public void U32(uint v)
        {
            Ensure(4);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(_len), v);
            _len += 4;
        }

        public void U64(ulong v)
        {
            Ensure(8);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(_buf.AsSpan(_len), v);
            _len += 8;
        }

        public void Bytes(ReadOnlySpan<byte> b)
        {
            Ensure(b.Length);
            b.CopyTo(_buf.AsSpan(_len));
            _len += b.Length;
        }

        /// <summary>
        /// Returns a copy trimmed to the written length, so the writer's spare capacity never
        /// appears in a message.
        /// </summary>
        public byte[] ToArray() => _buf.AsSpan(0, _len).ToArray();
    }
}
