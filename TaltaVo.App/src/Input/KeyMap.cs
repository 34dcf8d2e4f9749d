/*
 * Converts Avalonia key events into the protocol's key codes and modifier flags. Each key gets the
 * code its range offset or its switch entry assigns, and keys with no mapping give 0. On macOS,
 * Control and Meta trade places in both Flags and ToVirtualKey, so the Win keys and the Meta
 * modifier go out as Ctrl, and the Ctrl keys and the Control modifier go out as Win and Meta.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Input;
using TaltaVo.Core.Protocol;

namespace TaltaVo.App.Input;

public static class KeyMap
{
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    public static InputFlags Flags(KeyModifiers m)
    {
        // ModifiersValid is set on every result, including one with no modifiers held.
        var f = InputFlags.ModifiersValid;
        if ((m & KeyModifiers.Shift) != 0) f |= InputFlags.Shift;
        if ((m & KeyModifiers.Alt) != 0) f |= InputFlags.Alt;
        bool mac = OperatingSystem.IsMacOS();
        if ((m & KeyModifiers.Control) != 0) f |= mac ? InputFlags.Meta : InputFlags.Ctrl;
        if ((m & KeyModifiers.Meta) != 0) f |= mac ? InputFlags.Ctrl : InputFlags.Meta;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The lock state is read with GetKeyState on the codes this file maps CapsLock and
                // NumLock to, and bit 0 holds the toggle state. LocksValid is set first and
                // removed if the call throws, for example when user32 cannot be loaded, so the
                // lock bits are only reported after a successful read.
                f |= InputFlags.LocksValid;
                if ((GetKeyState(0x14) & 1) != 0) f |= InputFlags.CapsLock;
                if ((GetKeyState(0x90) & 1) != 0) f |= InputFlags.NumLock;
            }
            catch
            {
                f &= ~InputFlags.LocksValid;
            }
        }
        return f;
    }

    public static ushort ToVirtualKey(Key key)
    {
        if (OperatingSystem.IsMacOS())
        {
            // These four codes are the left and right Ctrl and Win codes from the table below,
            // exchanged to match the swap in Flags.
            if (key == Key.LWin) return 0xA2;
            if (key == Key.RWin) return 0xA3;
            if (key == Key.LeftCtrl) return 0x5B;
            if (key == Key.RightCtrl) return 0x5C;
        }
        // Contiguous ranges map by offset. For example, Key.C is two past Key.A and gives 0x43,
        // and F1 to F24 give 0x70 to 0x87.
        if (key >= Key.A && key <= Key.Z) return (ushort)(0x41 + (key - Key.A));
        if (key >= Key.D0 && key <= Key.D9) return (ushort)(0x30 + (key - Key.D0));
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return (ushort)(0x60 + (key - Key.NumPad0));
        if (key >= Key.F1 && key <= Key.F24) return (ushort)(0x70 + (key - Key.F1));
        return key switch
        {
            Key.Back => 0x08, Key.Tab => 0x09, Key.Enter => 0x0D, Key.Pause => 0x13,
            Key.CapsLock => 0x14, Key.Escape => 0x1B, Key.Space => 0x20, Key.PageUp => 0x21,
            Key.PageDown => 0x22, Key.End => 0x23, Key.Home => 0x24, Key.Left => 0x25,
            Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28, Key.Snapshot => 0x2C,
            Key.Insert => 0x2D, Key.Delete => 0x2E, Key.LWin => 0x5B, Key.RWin => 0x5C,
            Key.Apps => 0x5D, Key.Multiply => 0x6A, Key.Add => 0x6B, Key.Separator => 0x6C,
            Key.Subtract => 0x6D,
            Key.Decimal => 0x6E, Key.Divide => 0x6F, Key.NumLock => 0x90, Key.Scroll => 0x91,
            Key.LeftShift => 0xA0, Key.RightShift => 0xA1, Key.LeftCtrl => 0xA2,
            Key.RightCtrl => 0xA3, Key.LeftAlt => 0xA4, Key.RightAlt => 0xA5,
            Key.VolumeMute => 0xAD, Key.VolumeDown => 0xAE,
            Key.VolumeUp => 0xAF, Key.MediaNextTrack => 0xB0, Key.MediaPreviousTrack => 0xB1,
            Key.MediaStop => 0xB2, Key.MediaPlayPause => 0xB3, Key.OemSemicolon => 0xBA,
            Key.OemPlus => 0xBB, Key.OemComma => 0xBC, Key.OemMinus => 0xBD, Key.OemPeriod => 0xBE,
            Key.OemQuestion => 0xBF, Key.OemTilde => 0xC0, Key.OemOpenBrackets => 0xDB,
            Key.OemPipe => 0xDC, Key.OemCloseBrackets => 0xDD, Key.OemQuotes => 0xDE,
            Key.OemBackslash => 0xE2,
            _ => 0,
        };
    }

    /// <summary>
    /// Maps by physical position, so the result does not depend on the keyboard layout. Only
    /// letters, digits and punctuation are covered, and every other key gives 0.
    /// </summary>
    public static ushort FromPhysical(PhysicalKey key)
    {
        if (key >= PhysicalKey.A && key <= PhysicalKey.Z) return (ushort)(0x41 + (key - PhysicalKey.A));
        if (key >= PhysicalKey.Digit0 && key <= PhysicalKey.Digit9) return (ushort)(0x30 + (key - PhysicalKey.Digit0));
        return key switch
        {
            PhysicalKey.Backquote => 0xC0, PhysicalKey.Minus => 0xBD, PhysicalKey.Equal => 0xBB,
            PhysicalKey.BracketLeft => 0xDB, PhysicalKey.BracketRight => 0xDD,
            PhysicalKey.Backslash => 0xDC, PhysicalKey.Semicolon => 0xBA, PhysicalKey.Quote => 0xDE,
            PhysicalKey.Comma => 0xBC, PhysicalKey.Period => 0xBE, PhysicalKey.Slash => 0xBF,
            PhysicalKey.IntlBackslash => 0xE2,
            _ => 0,
        };
    }

    public static bool ProducesText(Key key, KeyModifiers mods)
    {
        // Holding any of Ctrl, Alt or Meta counts as a shortcut, not text. Shift alone does not,
        // so Shift+A still produces text.
        if ((mods & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return false;
        if (key >= Key.A && key <= Key.Z) return true;
        if (key >= Key.D0 && key <= Key.D9) return true;
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return true;
        return key switch
        {
            Key.Space or Key.OemSemicolon or Key.OemPlus or Key.OemComma or Key.OemMinus or
            Key.OemPeriod or Key.OemQuestion or Key.OemTilde or Key.OemOpenBrackets or
            Key.OemPipe or Key.OemCloseBrackets or Key.OemQuotes or Key.OemBackslash or
            Key.Multiply or Key.Add or Key.Subtract or Key.Decimal or Key.Divide => true,
            _ => false,
        };
    }
}
