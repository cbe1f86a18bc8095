using System.Windows;
using System.Windows.Controls;
using MRemoteWin.Core;
using MRemoteWin.ExtApp;
using MRemoteWin.Rdp;
using MRemoteWin.Ssh;
using MRemoteWin.Terminal;
using MRemoteWin.ViewModels;
using MRemoteWin.Vnc;
using MRemoteWin.Web;

namespace MRemoteWin.Views;

/// <summary>
/// One tab's pane: the session's view for its protocol, and above it, in a row of its own while
/// the session has ended, its state and reason with Reconnect, Close and Logs. The view stays
/// visible under the row: native views (RDP, web) cannot be drawn over, and the terminal shows
/// the log lines that tell why.
/// </summary>
public sealed class SessionHost : UserControl, IDisposable
{
    readonly Session _session;
    readonly DockPanel _root = new();
    readonly Border _ended;
    readonly TextBlock _state = new() { FontSize = 16 };
    readonly TextBlock _reason = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    ISessionView? _view;
    bool _disposed;

    public SessionHost(TabViewModel tab, Action reconnect, Action close, Action showLogs)
    {
        _session = tab.Session;
        Button Action(string text, Action run)
        {
            var button = new Button { Content = text, MinWidth = 90, Margin = new Thickness(4) };
            button.Click += (_, _) => run();
            return button;
        }
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Children = { Action(Strings.Reconnect, reconnect), Action(Strings.Close, close), Action(Strings.Logs, showLogs) },
        };
        DockPanel.SetDock(buttons, Dock.Right);
        _ended = new Border
        {
            Padding = new Thickness(12, 8, 8, 8),
            Child = new DockPanel { Children = { buttons, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _state, _reason } } } },
        };
        _ended.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
        DockPanel.SetDock(_ended, Dock.Top);
        _root.Children.Add(_ended);
        Content = _root;
        _session.StateChanged += OnStateChanged;
        _session.ReconnectRequested += OnReconnectRequested;
        StartView();
        ShowState();
    }

    public void FocusSession()
    {
        if (_session.State.Phase != SessionPhase.Disconnected) _view?.FocusSession();
    }

    void StartView()
    {
        _view?.Dispose();
        if (_view is not null) _root.Children.Remove(_view.Element);
        _view = CreateView(_session);
        if (_view is null)
        {
            _session.Fail(string.Format(Strings.ProtocolNotAvailable, ConnectionProtocols.Wire(_session.Connection.Proto)));
            return;
        }
        // The last child fills what the row leaves.
        _root.Children.Add(_view.Element);
        // Connected before the first layout, so a view that waits for its size sees it.
        _view.Connect();
    }

    static ISessionView? CreateView(Session session) => session.Connection.Proto switch
    {
        ConnectionProtocol.Ssh => new SshSessionView(session),
        ConnectionProtocol.Rdp => new RdpSessionView(session),
        ConnectionProtocol.Vnc => new VncSessionView(session),
        ConnectionProtocol.Telnet or ConnectionProtocol.Raw => new TcpTerminalSessionView(session),
        ConnectionProtocol.Http or ConnectionProtocol.Https => new WebSessionView(session),
        ConnectionProtocol.ExtApp => new ExternalAppSessionView(session),
        _ => null,
    };

    void OnStateChanged() => Dispatcher.InvokeAsync(ShowState);

    void OnReconnectRequested() => Dispatcher.InvokeAsync(() =>
    {
        if (_disposed) return;
        StartView();
        ShowState();
    });

    void ShowState()
    {
        if (_disposed) return;
        var state = _session.State;
        // Only an ended session has the row; a connecting view is already shown.
        _ended.Visibility = state.Phase == SessionPhase.Disconnected ? Visibility.Visible : Visibility.Collapsed;
        _state.Text = Strings.StateDisconnected;
        _reason.Text = state.Reason ?? state.Note ?? "";
        _reason.Visibility = _reason.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _session.StateChanged -= OnStateChanged;
        _session.ReconnectRequested -= OnReconnectRequested;
        _view?.Dispose();
        _view = null;
    }
}
