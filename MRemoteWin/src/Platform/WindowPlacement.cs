using System.Text;
using System.Text.Json;
using MRemoteWin.Core;

namespace MRemoteWin.Platform;

/// <summary>Where the main window was and how its panes were laid out, kept in window.json.</summary>
public sealed record WindowPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized,
    double TreeWidth,
    double PropertiesHeight,
    bool SidebarAutoHide)
{
    /// <summary>Null when nothing usable was saved.</summary>
    public static WindowPlacement? Load(string path)
    {
        try
        {
            var placement = JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllBytes(path));
            return placement is { Width: > 0, Height: > 0 } ? placement : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(string path)
    {
        try
        {
            AtomicFile.Write(path, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The next start opens at the default place instead.
        }
    }

    /// <summary>Fits the window into the given screen area, so a monitor that is gone cannot strand it.</summary>
    public WindowPlacement ClampTo(double left, double top, double width, double height)
    {
        var w = Math.Clamp(Width, 400, Math.Max(400, width));
        var h = Math.Clamp(Height, 300, Math.Max(300, height));
        return this with
        {
            Width = w,
            Height = h,
            Left = Math.Clamp(Left, left, Math.Max(left, left + width - w)),
            Top = Math.Clamp(Top, top, Math.Max(top, top + height - h)),
            TreeWidth = Math.Clamp(TreeWidth, 200, Math.Max(200, w - 200)),
            PropertiesHeight = Math.Max(0, PropertiesHeight),
        };
    }
}
