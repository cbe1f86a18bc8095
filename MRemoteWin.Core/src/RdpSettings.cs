/*
 * Holds one connection's RDP options, each with its default. Because it is a record,
 * ConnectionItem.Clone copies it with a with-expression and ContentEquals compares it by value, so
 * a property added here is copied and compared without further code.
 */
namespace MRemoteWin.Core;

/// <summary>RDP options of a connection item.</summary>
public sealed record RdpSettings
{
    public RdpResolution Resolution { get; set; } = RdpResolution.FitToWindow;
    /// <summary>
    /// ConnectionValidation.Error rejects any depth other than 8, 15, 16, 24 or 32 on RDP items, so
    /// a new default must stay within that set.
    /// </summary>
    public int ColorDepth { get; set; } = 32;
    public bool RedirectClipboard { get; set; } = true;
    public bool RedirectDrives { get; set; }
    public bool RedirectSound { get; set; } = true;
    public bool ConnectToConsole { get; set; }
    public bool IgnoreCertificate { get; set; }
    public string GatewayHost { get; set; } = "";

    /// <summary>Keyboard layout as a Windows LCID (1033 = en-US).</summary>
    public uint KeyboardLayout { get; set; } = (uint)MRemoteWin.Core.KeyboardLayout.UsEnglish;
    public bool HighDpi { get; set; } = true;
    public bool Nla { get; set; } = true;
    public bool SoundAtRemote { get; set; }
    public bool DisplayWallpaper { get; set; } = true;
    public bool DisplayThemes { get; set; } = true;
    public bool FontSmoothing { get; set; } = true;
    public bool DesktopComposition { get; set; } = true;
    public bool CacheBitmaps { get; set; } = true;
    public bool RedirectPrinters { get; set; }
    public bool RedirectSmartCards { get; set; }
    /// <summary>Broker hand-off token (pool connections).</summary>
    public string LoadBalanceInfo { get; set; } = "";
    /// <summary>Idle logoff timeout in minutes; 0 disables.</summary>
    public int IdleMinutes { get; set; }
}
