/*
 * Connects a Telnet or Raw session over TCP and moves bytes between the socket and a TerminalView.
 * Connect starts RunAsync without awaiting it. The loop reads up to 8192 bytes at a time and, for
 * Telnet, lets the filter take out negotiation and send back its replies. It then decodes the rest
 * as UTF-8 and writes it to the terminal. Typed text goes the other way through Send, whose writes
 * share one lock with the Telnet replies. Dispose cancels the shared token and closes the client,
 * and _disposed keeps the session state from being touched after that.
 */
using System.Net.Sockets;
using System.Text;
using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.Views;

namespace MRemoteWin.Terminal;

/// <summary>A Telnet or Raw connection shown in a <see cref="TerminalView"/> over a TCP connection.</summary>
internal sealed class TcpTerminalSessionView : ISessionView
{
    private readonly Session _session;
    private readonly TerminalView _terminal = new();
    /// <summary>
    /// Null for Raw connections; when it is set, three things change: incoming negotiation is
    /// handled, Enter is sent as CR NUL, and Send escapes user data.
    /// </summary>
    private readonly TelnetFilter? _telnet;
    /// <summary>
    /// One decoder is kept across reads, and flush: false is passed, so a UTF-8 character split
    /// between two reads is finished on the next one.
    /// </summary>
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Only Dispose cancels this; it ends both the connect attempt and the read loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly object _writeLock = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _disposed;

    public TcpTerminalSessionView(Session session)
    {
        _session = session;
        _telnet = session.Connection.Proto == ConnectionProtocol.Telnet ? new TelnetFilter() : null;
        // Telnet sends Enter as CR NUL; Raw sends it as it is.
        _terminal.Input += text => Send(Encoding.UTF8.GetBytes(_telnet is null ? text : text.Replace("\r", "\r\0")));
        _terminal.Failed += message => _session.Fail(message);
    }

    public FrameworkElement Element => _terminal;

    /// <summary>
    /// RunAsync reports the socket, IO and cancellation failures it catches through the session.
    /// </summary>
    public void Connect() => _ = RunAsync();

    public void FocusSession() => _terminal.FocusTerminal();

    private async Task RunAsync()
    {
        var item = _session.Connection;
        try
        {
            _client = new TcpClient();
            await TcpConnect.OpenAsync(item, _client, _stop.Token);
            _stream = _client.GetStream();
            _session.SetState(SessionState.Connected);
            _terminal.FocusTerminal();
            var buffer = new byte[8192];
            var chars = new char[16384];
            int read;
            while ((read = await _stream.ReadAsync(buffer, _stop.Token)) > 0)
            {
                var data = buffer.AsSpan(0, read);
                if (_telnet is not null)
                {
                    var (text, reply) = _telnet.Receive(data);
                    // Negotiation replies go out with raw: true, so Send does not escape them as
                    // user data.
                    if (reply.Length > 0) Send(reply, raw: true);
                    data = text;
                }
                var count = _decoder.GetChars(data, chars, flush: false);
                if (count > 0) _terminal.Write(new string(chars, 0, count));
            }
            // A read of zero bytes means the remote side closed the connection; after Dispose the
            // state is left alone.
            if (!_disposed) _session.SetState(SessionState.Disconnected());
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException)
        {
            // Failures after Dispose are silent; a cancellation while the view is still alive is
            // reported as a TCP timeout.
            if (!_disposed)
                _session.Fail(e is OperationCanceledException ? CoreStrings.TcpTimedOut : e.Message);
        }
    }

    private void Send(byte[] data, bool raw = false)
    {
        // Input typed before the stream is open is dropped.
        if (_stream is null) return;
        try
        {
            // Only user data on a Telnet connection is escaped; Raw data and negotiation replies
            // go out unchanged.
            var bytes = raw || _telnet is null ? data : TelnetFilter.Escape(data);
            lock (_writeLock) _stream.Write(bytes);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set before cancelling so RunAsync does not report the ending as a failure
        // or a disconnect.
        _disposed = true;
        _stop.Cancel();
        _client?.Dispose();
        _terminal.Dispose();
    }
}
