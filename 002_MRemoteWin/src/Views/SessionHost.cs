using System.Windows;
using System.Windows.Controls;
using MRemoteWin.Core;
using MRemoteWin.Rdp;
using MRemoteWin.Ssh;
using MRemoteWin.Terminal;
using MRemoteWin.ViewModels;
using MRemoteWin.Vnc;
using MRemoteWin.Web;

namespace MRemoteWin.Views;

/// <summary>
/// One tab's pane: the session's view for its protocol, and over it the session's state and
/// reason with Reconnect, Close and Logs while it is not connected.
/// </summary>
public sealed class SessionHost : UserControl, IDisposable
{
    readonly Session _session;
    readonly Grid _root = new();
    readonly Border _overlay;
    readonly TextBlock _state = new() { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock _reason = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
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
        _overlay = new Border
        {
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    _state, _reason,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0),
                        Children = { Action(Strings.Reconnect, reconnect), Action(Strings.Close, close), Action(Strings.Logs, showLogs) },
                    },
                },
            },
        };
        _overlay.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
        _root.Children.Add(_overlay);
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
        _root.Children.Insert(0, _view.Element);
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
        // External-program connections have no view here.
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
        // Only an ended session is covered; a connecting view is already shown.
        _overlay.Visibility = state.Phase == SessionPhase.Disconnected ? Visibility.Visible : Visibility.Collapsed;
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
