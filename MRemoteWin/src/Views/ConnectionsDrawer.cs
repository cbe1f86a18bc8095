using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MRemoteWin.Views;

/// <summary>The borderless window that holds the connections sidebar while it auto-hides.</summary>
public sealed class ConnectionsDrawer : Window
{
    public ConnectionsDrawer()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        MouseEnter += (_, _) => PointerEntered?.Invoke();
        MouseLeave += (_, _) => PointerLeft?.Invoke();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            EscapePressed?.Invoke();
            e.Handled = true;
        };
    }

    public event Action? PointerEntered;
    public event Action? PointerLeft;
    public event Action? EscapePressed;

    /// <summary>The sidebar while it lives here; null gives it back.</summary>
    public UIElement? Body
    {
        get => Content as UIElement;
        set => Content = value;
    }

    /// <param name="bounds">In screen pixels.</param>
    public void Open(Rect bounds)
    {
        Place(bounds);
        Show();
        Activate();
    }

    /// <param name="bounds">In screen pixels.</param>
    public void Place(Rect bounds)
    {
        var toDips = Owner is { } owner && PresentationSource.FromVisual(owner)?.CompositionTarget is { } target
            ? target.TransformFromDevice
            : Matrix.Identity;
        var topLeft = toDips.Transform(bounds.TopLeft);
        var bottomRight = toDips.Transform(bounds.BottomRight);
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = Math.Max(0, bottomRight.X - topLeft.X);
        Height = Math.Max(0, bottomRight.Y - topLeft.Y);
    }

    /// <summary>Hides the drawer, kept for the next opening, then runs <paramref name="closed"/>.</summary>
    public void Close(Action closed)
    {
        Hide();
        closed();
    }
}
