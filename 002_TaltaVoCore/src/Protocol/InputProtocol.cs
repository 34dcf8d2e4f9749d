using System;

namespace TaltaVo.Core.Protocol;

/// <summary>Input message kinds, carried as one byte on the input stream.</summary>
public enum InputKind : byte
{
    MouseMove = 1,
    MouseButton = 2,
    MouseWheel = 3,
    Key = 4,
    Text = 5,
    Command = 6
}

/// <summary>Which button a MouseButton message refers to.</summary>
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
    Win = 1 << 3,
    CapsLock = 1 << 4,
    NumLock = 1 << 5,
    /// <summary>
    /// Without this bit the receiver should ignore CapsLock and NumLock.
    /// </summary>
    LocksKnown = 1 << 6,   // CapsLock/NumLock valid
    /// <summary>
    /// Without this bit the receiver should ignore Shift, Ctrl, Alt and Win.
    /// </summary>
    Valid = 1 << 7,        // Modifiers valid
    /// <summary>
    /// Mask of the four held modifiers, excluding lock and validity bits.
    /// </summary>
    Modifiers = Shift | Ctrl | Alt | Win
}

/// <summary>Control commands sent from the controller to the sharing device.</summary>
public enum InputCommand : ushort
{
    RequestKeyframe = 1,
    CtrlAltDel = 2,
    FrameAck = 3,
    Ping = 4
}
