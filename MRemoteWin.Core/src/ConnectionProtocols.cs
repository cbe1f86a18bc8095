namespace MRemoteWin.Core;

/// <summary>
/// Every protocol this app can show in the UI — the ProtocolCombo, the list
/// column, the properties panel — with its wire tag and well-known port.
/// </summary>
public static class ConnectionProtocols
{
    /// <remarks>Port 0 = no well-known port.</remarks>
    private static readonly (ConnectionProtocol Protocol, string Wire, int Port)[] Table =
    [
        (ConnectionProtocol.Rdp,   "RDP", 3389),
        (ConnectionProtocol.Ssh,   "SSH", 22),
        (ConnectionProtocol.Telnet,"Telnet", 23),
        (ConnectionProtocol.Raw,   "RAW", 23),
        (ConnectionProtocol.Vnc,   "VNC", 5900),
        (ConnectionProtocol.Http,  "HTTP", 80),
        (ConnectionProtocol.Https, "HTTPS", 443),
        (ConnectionProtocol.ExtApp,"ExtApp", 0),
    ];

    /// <summary>
    /// Order follows Table, which is the order lists and combos show.
    /// </summary>
    public static IReadOnlyList<ConnectionProtocol> All { get; } =
        Table.Select(t => t.Protocol).ToArray();

    /// <summary>The attribute value written for the protocol.</summary>
    public static string Wire(this ConnectionProtocol protocol) =>
        Table.First(t => t.Protocol == protocol).Wire;

    /// <summary>0 when the protocol has no well-known port.</summary>
    public static int DefaultPort(this ConnectionProtocol protocol) =>
        Table.First(t => t.Protocol == protocol).Port;

    /// <summary>True for every protocol this build can actually connect with.</summary>
    public static bool IsSupported(this ConnectionProtocol protocol) => true;

    /// <summary>True for the plain terminal protocols, Raw and Telnet.</summary>
    public static bool IsPlainTerminal(this ConnectionProtocol protocol) =>
        protocol is ConnectionProtocol.Raw or ConnectionProtocol.Telnet;

    /// <summary>True for the external-application protocol.</summary>
    public static bool IsExternalApp(this ConnectionProtocol protocol) => protocol == ConnectionProtocol.ExtApp;

    /// <returns>Null for an attribute string this model doesn't know.</returns>
    public static ConnectionProtocol? FromWire(string wire)
    {
        // Matching is ordinal and case-sensitive: "rdp" is not "RDP" and returns null.
        foreach (var entry in Table)
            if (entry.Wire == wire) return entry.Protocol;
        return null;
    }
}

/// <summary>
/// The desktop-resolution choices and their wire tags.
/// </summary>
public static class RdpResolutions
{
    /// <summary>Wire tags in display order.</summary>
    private static readonly (RdpResolution Resolution, string Wire)[] Table =
    [
        (RdpResolution.FitToWindow, "FitToWindow"),
        (RdpResolution.Fullscreen,  "Fullscreen"),
        (RdpResolution.SmartSize,   "SmartSize"),
        (RdpResolution.R1024x768,   "1024x768"),
        (RdpResolution.R1280x1024,  "1280x1024"),
        (RdpResolution.R1920x1080,  "1920x1080"),
    ];

    public static IReadOnlyList<RdpResolution> All { get; } =
        Table.Select(t => t.Resolution).ToArray();

    public static string Wire(this RdpResolution resolution) =>
        Table.First(t => t.Resolution == resolution).Wire;

    /// <returns>Null for an attribute string the table doesn't know.</returns>
    public static RdpResolution? FromWire(string wire)
    {
        foreach (var entry in Table)
            if (entry.Wire == wire) return entry.Resolution;
        return null;
    }

    /// <summary>
    /// Width and height for the three fixed tags, null for the window-relative modes.
    /// </summary>
    public static (int Width, int Height)? FixedSize(this RdpResolution resolution)
    {
        // Only tags shaped like "WxH" with two integers yield a size; "FitToWindow" splits into
        // one part and returns null.
        string[] parts = Wire(resolution).Split('x');
        return parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)
            ? (w, h) : null;
    }
}

/// <summary>
/// The keyboard layouts a connection can choose, with their display titles.
/// </summary>
public static class KeyboardLayouts
{
    /// <summary>Display order is the enum's declaration order.</summary>
    public static IReadOnlyList<KeyboardLayout> All { get; } =
        Enum.GetValues<KeyboardLayout>();

    /// <summary>
    /// A layout without a title here falls back to its enum name.
    /// </summary>
    public static string Title(this KeyboardLayout layout) => layout switch
    {
        KeyboardLayout.TurkishQ => CoreStrings.LayoutTurkishQ,
        KeyboardLayout.TurkishF => CoreStrings.LayoutTurkishF,
        KeyboardLayout.UsEnglish => CoreStrings.LayoutUsEnglish,
        KeyboardLayout.UkEnglish => CoreStrings.LayoutUkEnglish,
        KeyboardLayout.German => CoreStrings.LayoutGerman,
        _ => layout.ToString(),
    };
}
