namespace MRemoteWin.Core;

/// <summary>
/// The X keysyms a VNC key event carries (RFC 6143 section 7.5.4), as named constants and two
/// conversions, rather than magic numbers at every call site.
/// </summary>
public static class VncKeys
{
    // the keysyms outside the printable range
    /// <summary>X keysym for BackSpace (XK_BackSpace).</summary>
    public const uint BackSpace = 0xFF08;
    /// <summary>X keysym for Tab (XK_Tab).</summary>
    public const uint Tab = 0xFF09;
    /// <summary>X keysym for Return (XK_Return).</summary>
    public const uint Return = 0xFF0D;
    /// <summary>X keysym for Escape (XK_Escape).</summary>
    public const uint Escape = 0xFF1B;
    /// <summary>X keysym for Delete (XK_Delete).</summary>
    public const uint Delete = 0xFFFF;
    /// <summary>X keysym for Insert (XK_Insert).</summary>
    public const uint Insert = 0xFF63;
    /// <summary>X keysym for Home (XK_Home).</summary>
    public const uint Home = 0xFF50;
    /// <summary>X keysym for Left (XK_Left).</summary>
    public const uint Left = 0xFF51;
    /// <summary>X keysym for Up (XK_Up).</summary>
    public const uint Up = 0xFF52;
    /// <summary>X keysym for Right (XK_Right).</summary>
    public const uint Right = 0xFF53;
    /// <summary>X keysym for Down (XK_Down).</summary>
    public const uint Down = 0xFF54;
    /// <summary>X keysym for Page Up (XK_Page_Up).</summary>
    public const uint PageUp = 0xFF55;
    /// <summary>X keysym for Page Down (XK_Page_Down).</summary>
    public const uint PageDown = 0xFF56;
    /// <summary>X keysym for End (XK_End).</summary>
    public const uint End = 0xFF57;
    /// <summary>X keysym for Shift (XK_Shift_L).</summary>
    public const uint Shift = 0xFFE1;
    /// <summary>X keysym for Control (XK_Control_L).</summary>
    public const uint Control = 0xFFE3;
    /// <summary>X keysym for Alt (XK_Alt_L).</summary>
    public const uint Alt = 0xFFE9;
    /// <summary>X keysym for Super (XK_Super_L).</summary>
    public const uint Super = 0xFFEB;
    /// <summary>X keysym for Caps Lock (XK_Caps_Lock).</summary>
    public const uint CapsLock = 0xFFE5;
    /// <summary>X keysym for Menu (XK_Menu).</summary>
    public const uint Menu = 0xFF67;
    /// <summary>X keysym for Print Screen (XK_Print).</summary>
    public const uint PrintScreen = 0xFF61;
    /// <summary>X keysym for Keypad-Enter (XK_KP_Enter).</summary>
    public const uint KeypadEnter = 0xFF8D;

    /// <summary>F1 through F24 (XK_F1...XK_F24 are contiguous in the X keysym space).</summary>
    public static uint? Function(int n) => n is < 1 or > 24 ? null : (uint?)(0xFFBE + (n - 1));

    /// <summary>The keysym a printable character travels as (RFC 6143 §7.5.4): its code point for
    /// U+0020–U+00FF, which is also Latin-1, and 0x01000000 + the code point above that — X's Unicode
    /// range. Control characters answer nothing: the keys that produce them (Return, Tab, BackSpace,
    /// Escape) are named above.</summary>
    public static uint? Character(System.Text.Rune rune)
    {
        uint point = (uint)rune.Value;
        // 0x7F (DEL) is excluded like the C0 controls; Delete has its own keysym above.
        if (point is < 0x20 or 0x7F)
            return null;
        // For example, 'é' U+00E9 stays 0xE9, while '€' U+20AC becomes 0x010020AC.
        return point < 0x100 ? point : 0x01000000 + point;
    }
}
