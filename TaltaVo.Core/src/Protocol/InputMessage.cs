using System.Buffers.Binary;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// A single mouse or keyboard event or command, sent viewer→host. Fixed-size, 20 bytes on the
/// wire, one event per message, so the host can read one and move on without keeping a parser
/// state machine between messages. Not readonly: callers set Flags on a message before sending it.
/// </summary>
public record struct InputMessage(InputKind Kind, MouseButtonId Button, bool Pressed,
    int X, int Y, short WheelV, short WheelH, ushort VirtualKey, ushort Unicode,
    InputFlags Flags = InputFlags.None)
{
    // Deliberately not sizeof(struct) - compiler padding would break fixed-size
    // framing, and this is a network format, not an in-memory one.
    public const int Size = 20;

    public void Write(Span<byte> d)
    {
        // Flags sits in byte 3 but is the last constructor argument, so Read takes it from s[3]
        // out of order.
        d[0] = (byte)Kind; d[1] = (byte)Button; d[2] = (byte)(Pressed ? 1 : 0); d[3] = (byte)Flags;
        BinaryPrimitives.WriteInt32LittleEndian(d[4..], X);
        BinaryPrimitives.WriteInt32LittleEndian(d[8..], Y);
        BinaryPrimitives.WriteInt16LittleEndian(d[12..], WheelV);
        BinaryPrimitives.WriteInt16LittleEndian(d[14..], WheelH);
        BinaryPrimitives.WriteUInt16LittleEndian(d[16..], VirtualKey);
        BinaryPrimitives.WriteUInt16LittleEndian(d[18..], Unicode);
    }

    /// <summary>
    /// The input must hold at least Size bytes. Enum values are not range-checked, so unknown kinds
    /// or buttons pass through as raw numbers.
    /// </summary>
    public static InputMessage Read(ReadOnlySpan<byte> s) => new(
        (InputKind)s[0], (MouseButtonId)s[1], s[2] != 0,
        BinaryPrimitives.ReadInt32LittleEndian(s[4..]),
        BinaryPrimitives.ReadInt32LittleEndian(s[8..]),
        BinaryPrimitives.ReadInt16LittleEndian(s[12..]),
        BinaryPrimitives.ReadInt16LittleEndian(s[14..]),
        BinaryPrimitives.ReadUInt16LittleEndian(s[16..]),
        BinaryPrimitives.ReadUInt16LittleEndian(s[18..]),
        (InputFlags)s[3]);

    public static InputMessage Move(int x, int y) => new(InputKind.MouseMove, MouseButtonId.None, false, x, y, 0, 0, 0, 0);

    public static InputMessage MouseBtn(MouseButtonId b, bool down, int x, int y) => new(InputKind.MouseButton, b, down, x, y, 0, 0, 0, 0);

    public static InputMessage Wheel(short v, short h, int x, int y) => new(InputKind.MouseWheel, MouseButtonId.None, false, x, y, v, h, 0, 0);

    public static InputMessage KeyEvent(ushort vk, bool down) => new(InputKind.Key, MouseButtonId.None, down, 0, 0, 0, 0, vk, 0);

    /// <summary>
    /// Only a single UTF-16 unit is carried, so characters outside the BMP take two messages, one
    /// per surrogate.
    /// </summary>
    public static InputMessage Char(char c) => new(InputKind.Text, MouseButtonId.None, true, 0, 0, 0, 0, 0, c);

    public static InputMessage Command(InputCommand cmd) => new(InputKind.Command, MouseButtonId.None, true, 0, 0, 0, 0, (ushort)cmd, 0);

    /// <summary>
    /// Acknowledges receipt of a host frame. Carried as a Command rather than a new input kind;
    /// X carries the frame id.
    /// </summary>
    public static InputMessage FrameAck(uint frameId) => new(
        InputKind.Command, MouseButtonId.None, true, unchecked((int)frameId), 0, 0, 0, (ushort)InputCommand.FrameAck, 0);

    /// <summary>
    /// Client performance report and echo request in the same Command message.
    /// </summary>
    public static InputMessage Ping(int token, int receivedBytesPerSecond = 0, int rttMs = -1, int decodeMs = 0, int decodeQueue = 0)
    {
        // RTT is clamped so it fits the short WheelV field, and -1 is still allowed to mean no
        // measurement. Values above 32767 saturate rather than wrap.
        int rtt = Math.Clamp(rttMs, -1, short.MaxValue);
        int decode = Math.Clamp(decodeMs, 0, short.MaxValue);
        // The queue length travels in the 16-bit Unicode field, so it saturates at 65535.
        ushort queue = (ushort)Math.Clamp(decodeQueue, 0, ushort.MaxValue);
        return new(InputKind.Command, MouseButtonId.None, true, token, receivedBytesPerSecond,
            (short)rtt, (short)decode, (ushort)InputCommand.Ping, queue);
    }
}

public enum InputKind : byte
{
    MouseMove = 0,
    MouseButton = 1,
    MouseWheel = 2,
    /// <summary>
    /// Keyboard event; VirtualKey holds the key.
    /// </summary>
    Key = 3,
    /// <summary>
    /// A UTF-16 code unit injected as committed text. Unicode holds the unit.
    /// </summary>
    Text = 4,
    /// <summary>
    /// Control action rather than an input event; VirtualKey holds the command.
    /// </summary>
    Command = 5,
}

/// <summary>Control commands sent from the controller to the sharing device.</summary>
public enum InputCommand : ushort
{
    None = 0,
    /// <summary>Viewer requests a keyframe.</summary>
    ForceKeyframe = 1,
    CtrlAltDel = 2,
    /// <summary>Viewer reports a host frame. X carries FrameId.</summary>
    FrameAck = 3,
    /// <summary>
    /// Latency/performance report and ping request. X carries the ping token;
    /// Y carries receive bytes-per-second; WheelV is viewer-side RTT milliseconds or -1;
    /// WheelH is decode milliseconds; Unicode is decode queue length.
    /// </summary>
    Ping = 4,
    /// <summary>The user asked to repaint: the host resends the whole picture.</summary>
    Refresh = 5,
}

/// <summary>
/// Buttons beyond left/right/middle exist as distinct ids, so the host can tell a Back-button
/// press from a Forward-button press.
/// </summary>
/// <remarks>Not a [Flags] enum: the values are a fixed wire format — exactly 0..5, 1 byte.</remarks>
public enum MouseButtonId : byte { None = 0, Left = 1, Right = 2, Middle = 3, X1 = 4, X2 = 5 }

/// <summary>Modifier state flags (wire: 1 byte).</summary>
[Flags]
public enum InputFlags : byte
{
    None = 0,
    Shift = 1 << 0,
    Ctrl = 1 << 1,
    Alt = 1 << 2,
    Meta = 1 << 3,
    CapsLock = 1 << 4,
    NumLock = 1 << 5,
    /// <summary>
    /// Without this bit the receiver should ignore CapsLock and NumLock.
    /// </summary>
    LocksValid = 1 << 6,   // CapsLock/NumLock valid
    /// <summary>
    /// Without this bit the receiver should ignore Shift, Ctrl, Alt and Meta.
    /// </summary>
    ModifiersValid = 1 << 7,        // Modifiers valid
    /// <summary>
    /// Mask of the four held modifiers, excluding lock and validity bits.
    /// </summary>
    Modifiers = Shift | Ctrl | Alt | Meta
}
