using System.Globalization;
using MRemoteWin.Core;

namespace MRemoteWin.Rdp;

/// <summary>
/// The runtime side of an RDP connection: values the control needs that have no place in the
/// stored <see cref="ConnectionItem"/> - an already-resolved name and password,
/// size, device scale.
/// </summary>
public sealed record RdpPlan(
    string Server,
    int Port,
    string UserName,
    string Domain,
    string Password,
    int Width,
    int Height,
    int ColorDepth,
    bool SmartSizing,
    bool FullScreen,
    bool Resizable,
    bool RedirectClipboard,
    bool RedirectDrives,
    int AudioMode,
    bool ConnectToConsole,
    int AuthenticationLevel,
    string GatewayHost,
    uint DesktopScaleFactor,
    uint DeviceScaleFactor,
    string KeyboardLayout)
{
    /// <summary>
    /// The plan for one connection. <paramref name="width"/> and <paramref name="height"/> are
    /// ignored for a fixed resolution.
    /// </summary>
    public static RdpPlan From(
        ConnectionItem item,
        ResolvedCredentials credentials,
        int width,
        int height,
        double dpiScale)
    {
        RdpSettings rdp = item.Rdp;

        (int cx, int cy) = RdpResolutions.FixedSize(rdp.Resolution) ?? FitSize(width, height);

        // With high DPI the desktop follows the display's scale; the device factor takes the
        // nearest tier at or below it.
        uint desktop = rdp.HighDpi
            ? (uint)Math.Clamp(Math.Round(dpiScale * 100), 100, 500)
            : 100;
        // Example: desktop 125 gives device 100, 150 gives 140, 200 gives 180.
        uint device = desktop >= 180 ? 180u : desktop >= 140 ? 140u : 100u;

        return new RdpPlan(
            Server: item.Host,
            Port: item.Port,
            UserName: credentials.Username,
            Domain: credentials.Domain,
            Password: credentials.Password,
            Width: cx,
            Height: cy,
            ColorDepth: rdp.ColorDepth,
            SmartSizing: rdp.Resolution == RdpResolution.FitToWindow,
            FullScreen: rdp.Resolution == RdpResolution.Fullscreen,
            Resizable: rdp.Resolution == RdpResolution.SmartSize,
            RedirectClipboard: rdp.RedirectClipboard,
            RedirectDrives: rdp.RedirectDrives,
            AudioMode: rdp.RedirectSound ? 0 : 2,
            ConnectToConsole: rdp.ConnectToConsole,
            AuthenticationLevel: rdp.IgnoreCertificate ? 0 : 2,
            GatewayHost: rdp.GatewayHost,
            DesktopScaleFactor: desktop,
            DeviceScaleFactor: device,
            KeyboardLayout: rdp.KeyboardLayout.ToString("X8", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The given size kept within the control's limits, with an even width.
    /// </summary>
    public static (int Width, int Height) FitSize(int width, int height) =>
        (Math.Clamp(width, 200, 8192) & ~1, Math.Clamp(height, 200, 8192));

    /// <summary>Millimetres at 96 dpi for the given scale factor.</summary>
    public static uint PhysicalMillimetres(int pixels, uint scaleFactor) =>
        (uint)Math.Round(pixels / (96.0 * scaleFactor / 100.0) * 25.4);
}
