using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using MRemoteWin.Core;
using MRemoteWin.Views;

namespace MRemoteWin.Web;

/// <summary>An HTTP or HTTPS connection shown in a WebView2 on <see cref="WebAddress.For"/>.</summary>
internal sealed class WebSessionView : ISessionView
{
    private readonly Session _session;
    private readonly WebView2 _web = new();
    private bool _navigated, _disposed;

    public WebSessionView(Session session)
    {
        _session = session;
        _web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) _session.Fail(string.Format(Strings.WebStartFailed, e.InitializationException?.Message));
        };
        _web.NavigationCompleted += (_, e) =>
        {
            // The first navigation decides; a page's own later navigations leave the state alone.
            if (_disposed || _navigated) return;
            _navigated = true;
            if (e.IsSuccess) _session.SetState(SessionState.Connected);
            else _session.Fail(string.Format(Strings.WebFailed, Strings.WebError(e.WebErrorStatus)));
        };
    }

    public FrameworkElement Element => _web;

    public void Connect()
    {
        if (WebAddress.For(_session.Connection) is not { } address)
        {
            _session.Fail(Strings.WebNoAddress);
            return;
        }
        _web.Source = address;
    }

    public void FocusSession() => _web.Focus();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _web.Dispose();
    }
}
