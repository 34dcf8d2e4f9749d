namespace TaltaVo.Services.Mac;

/// <summary>Windows virtual-key codes → macOS Quartz virtual keycodes.
///
/// Input arrives as Windows VK_* codes. CoreGraphics events carry *macOS* virtual keycodes — a different numbering — plus modifier *flags*
/// for the modifier keys, which <see cref="Map"/> returns alongside the keycode.
///
/// Codes are the `kVK_*` constants (Carbon HIToolbox/Events.h).</summary>
internal static class MacKeys
{
    // CGEventFlags
    public const ulong Shift = 0x00020000, Control = 0x00040000, Option = 0x00080000, Command = 0x00100000;

    /// <summary>Maps a VK_* code to (keycode, modifier flag). Unmapped codes return keycode 0xFFFF.</summary>
    public static (ushort code, ulong flag) Map(ushort vk)
    {
        switch (vk)
        {
            case 0x10 /*SHIFT*/: case 0xA0 /*L*/: return (56, Shift);
            case 0xA1 /*R*/: return (60, Shift);
            // Windows and Command swap roles: Ctrl maps to Command and the Windows key maps to
            // Control, so shortcut habits line up with Mac apps.
            case 0x11 /*CTRL*/: case 0xA2 /*L*/: return (55, Command);     // Ctrl rides Cmd so the same Ctrl+C chords reach editors
            case 0xA3 /*R*/: return (54, Command);
            case 0x12 /*ALT*/: case 0xA4 /*L*/: return (58, Option);
            case 0xA5 /*R*/: return (61, Option);
            // Both Windows keys share the left Control keycode.
            case 0x5B /*LWIN*/: case 0x5C /*RWIN*/: return (59, Control);
        }
        // Letters: macOS keycodes are laid out by ANSI position, not ASCII order.
        if (vk >= 'A' && vk <= 'Z') return (Letters[vk - 'A'], 0);
        if (vk >= '0' && vk <= '9') return (Digits[vk - '0'], 0);
        // Example: VK 0x65 (numpad 5) indexes Keypad[5] = 87. The keypad codes skip 90, so 8 and 9
        // are 91 and 92.
        if (vk >= 0x60 && vk <= 0x69) return (Keypad[vk - 0x60], 0);       // numpad 0-9
        // F13 and above fall through to the switch and come back unmapped.
        if (vk >= 0x70 && vk <= 0x7B /*F1-F12*/) return (FKeys[vk - 0x70], 0);
        ushort code;
        switch (vk)
        {
            case 0x08 /*BACK*/: code = 51; break;
            case 0x09 /*TAB*/: code = 48; break;
            case 0x0D /*RETURN*/: code = 36; break;
            case 0x1B /*ESC*/: code = 53; break;
            case 0x20 /*SPACE*/: code = 49; break;
            case 0x14 /*CAPS*/: code = 57; break;
            case 0x21 /*PGUP*/: code = 116; break;
            case 0x22 /*PGDN*/: code = 121; break;
            case 0x23 /*END*/: code = 119; break;
            case 0x24 /*HOME*/: code = 115; break;
            case 0x25 /*LEFT*/: code = 123; break;
            case 0x26 /*UP*/: code = 126; break;
            case 0x27 /*RIGHT*/: code = 124; break;
            case 0x28 /*DOWN*/: code = 125; break;
            case 0x2D /*INSERT*/: code = 114; break;   // kVK_Help — macOS calls it that
            case 0x2E /*DELETE*/: code = 117; break;   // kVK_ForwardDelete
            case 0x6A /*NUMPAD MULTIPLY*/: code = 67; break;
            case 0x6B: code = 69; break;   // +
            case 0x6D: code = 78; break;   // -
            case 0x6E: code = 65; break;   // .
            case 0x6F: code = 75; break;   // /
            case 0xBA /*;*/: code = 41; break;
            case 0xBB /*=*/: code = 24; break;
            case 0xBC /*,*/: code = 43; break;
            case 0xBD /*-*/: code = 27; break;
            case 0xBE /*.*/: code = 47; break;
            case 0xBF /*/*/: code = 44; break;
            case 0xC0 /*`*/: code = 50; break;
            case 0xDB /*[*/: code = 33; break;
            case 0xDC /*\\*/: code = 42; break;
            case 0xDD /*]*/: code = 30; break;
            case 0xDE /*'*/: code = 39; break;
            // This is the extra key beside left Shift on ISO layouts, so it is mapped to the ISO
            // section keycode.
            case 0xE2 /*< *=UK-keyboard <> key*/: code = 10; break;  // kVK_ISO_Section
            case 0xAD /*VOLUME MUTE*/: code = 74; break;
            case 0xAE /*VOLUME DOWN*/: code = 73; break;
            case 0xAF /*VOLUME UP*/: code = 72; break;
            // Callers must check for 0xFFFF, since 0 is a real keycode (the A key).
            default: return (0xFFFF, 0);
        }
        return (code, 0);
    }

    // Keycodes indexed A-Z, 0-9, numpad 0-9 and F1-F12.
    private static readonly ushort[] Letters = [0 /*A*/, 11 /*B*/, 8 /*C*/, 2 /*D*/, 14 /*E*/, 3 /*F*/, 5 /*G*/, 4 /*H*/, 34 /*I*/, 38 /*J*/, 40 /*K*/, 37 /*L*/, 46 /*M*/, 45 /*N*/, 31 /*O*/, 35 /*P*/, 12 /*Q*/, 15 /*R*/, 1 /*S*/, 17 /*T*/, 32 /*U*/, 9 /*V*/, 13 /*W*/, 7 /*X*/, 16 /*Y*/, 6 /*Z*/];
    /// <summary>
    /// Digit keycodes are not in order either, for example 5 is 23 and 6 is 22.
    /// </summary>
    private static readonly ushort[] Digits = [29 /*0*/, 18 /*1*/, 19 /*2*/, 20 /*3*/, 21 /*4*/, 23 /*5*/, 22 /*6*/, 26 /*7*/, 28 /*8*/, 25 /*9*/];
    private static readonly ushort[] Keypad = [82, 83, 84, 85, 86, 87, 88, 89, 91, 92];
    private static readonly ushort[] FKeys = [122, 120, 99, 118, 96, 97, 98, 100, 101, 109, 103, 111];
}
