using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The title bar's row: the main menu, the title, and the connections, pin and exit buttons.</summary>
public sealed class TitleRow : UserControl
{
    readonly ToggleButton _connections;

    public TitleRow()
    {
        MenuButton = new Button { Content = "\u2630", ToolTip = Strings.Menu, Padding = new Thickness(10, 2, 10, 2) };
        _connections = new ToggleButton { Content = "\uD83D\uDDC2", ToolTip = Strings.ToggleConnections, Padding = new Thickness(8, 2, 8, 2) };
        var pin = new ToggleButton { Content = "\uD83D\uDCCC", ToolTip = Strings.TogglePin, Padding = new Thickness(8, 2, 8, 2) };
        var exit = new Button { Content = Strings.Exit, Padding = new Thickness(8, 2, 8, 2) };
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.Title)));
        pin.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MainViewModel.SidebarAutoHide)) { Mode = BindingMode.OneWay });
        _connections.Click += (_, _) => ToggleConnectionsRequested?.Invoke();
        pin.Click += (_, _) => TogglePinRequested?.Invoke();
        exit.Click += (_, _) => ExitRequested?.Invoke();
        MenuButton.Click += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            var menu = MainMenu.Build(vm, () => ExitRequested?.Invoke());
            menu.PlacementTarget = MenuButton;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(MenuButton, Dock.Left);
        DockPanel.SetDock(_connections, Dock.Left);
        DockPanel.SetDock(exit, Dock.Right);
        DockPanel.SetDock(pin, Dock.Right);
        row.Children.Add(MenuButton);
        row.Children.Add(_connections);
        row.Children.Add(exit);
        row.Children.Add(pin);
        row.Children.Add(title);
        Content = row;
    }

    public Button MenuButton { get; }

    /// <summary>Whether the connections pane is shown; the Connections button shows it pressed.</summary>
    public bool ConnectionsShown
    {
        set => _connections.IsChecked = value;
    }

    public event Action? ToggleConnectionsRequested;
    public event Action? TogglePinRequested;
    public event Action? ExitRequested;
}
