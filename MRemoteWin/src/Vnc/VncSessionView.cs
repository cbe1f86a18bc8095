using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MRemoteWin.Core;
using MRemoteWin.Views;

namespace MRemoteWin.Vnc;

/// <summary>
/// A VNC connection: a TCP connection to the connection's host and port carries the bytes between
/// the server and <see cref="RfbClient"/>, whose framebuffer is drawn into a bitmap; keys and the
/// pointer go back to the server.
/// </summary>
internal sealed class VncSessionView : ISessionView
{
    private readonly Session _session;
    private readonly RfbClient _rfb;
    private readonly Image _image = new() { Stretch = Stretch.Uniform, Focusable = true };
    private readonly Border _pane;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _writeLock = new();
    private WriteableBitmap? _bitmap;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private readonly Dictionary<System.Windows.Input.Key, uint> _pressed = [];
    private byte _buttons;
    private bool _disposed;

    public VncSessionView(Session session)
    {
        _session = session;
        _rfb = new RfbClient(session.Credentials.Password);
        _pane = new Border { Background = Brushes.Black, Child = _image, Focusable = false };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        _image.KeyDown += (_, e) => Key(e, down: true);
        _image.KeyUp += (_, e) => Key(e, down: false);
        _image.TextInput += OnTextInput;
        _image.MouseMove += (_, e) => Pointer(e);
        _image.MouseDown += (_, e) =>
        {
            _image.Focus();
            _buttons |= Bit(e.ChangedButton);
            Pointer(e);
        };
        _image.MouseUp += (_, e) =>
        {
            _buttons &= (byte)~Bit(e.ChangedButton);
            Pointer(e);
        };
        _image.MouseWheel += (_, e) =>
        {
            // A wheel step is a press and release of button 4 (up) or 5 (down).
            var wheel = (byte)(e.Delta > 0 ? 8 : 16);
            var (x, y) = Position(e);
            Send(Gesture(r => [.. r.Pointer(x, y, (byte)(_buttons | wheel)), .. r.Pointer(x, y, _buttons)]));
        };
    }

    public FrameworkElement Element => _pane;

    public void Connect() => _ = RunAsync();

    public void FocusSession()
    {
        _image.Focus();
        Keyboard.Focus(_image);
    }

    private async Task RunAsync()
    {
        var item = _session.Connection;
        try
        {
            _client = new TcpClient();
            await TcpConnect.OpenAsync(item, _client, _stop.Token);
            _stream = _client.GetStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await _stream.ReadAsync(buffer, _stop.Token)) > 0)
            {
                byte[] output;
                List<RfbEvent> events;
                lock (_rfb) (output, events) = _rfb.Receive(buffer.AsSpan(0, read));
                Send(output);
                foreach (var e in events) Apply(e);
                if (_session.State.Phase == SessionPhase.Disconnected) return;
            }
            if (!_disposed) _session.SetState(SessionState.Disconnected());
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException)
        {
            if (!_disposed) _session.Fail(e is OperationCanceledException ? CoreStrings.TcpTimedOut : e.Message);
        }
    }

    private void Apply(RfbEvent e)
    {
        switch (e)
        {
            case RfbEvent.Ready ready:
                NewBitmap();
                _session.SetState(SessionState.Connected);
                FocusSession();
                AppLogLine(string.Format(Strings.VncConnectedTo, ready.Name));
                break;
            case RfbEvent.Resized:
                NewBitmap();
                break;
            case RfbEvent.Updated u:
                Draw(u.X, u.Y, u.Width, u.Height);
                break;
            case RfbEvent.Failed failed:
                _session.Fail(failed.Failure.Message);
                break;
        }
    }

    private void NewBitmap()
    {
        lock (_rfb)
        {
            _bitmap = new WriteableBitmap(_rfb.Width, _rfb.Height, 96, 96, PixelFormats.Bgr32, null);
            _image.Source = _bitmap;
        }
        Draw(0, 0, _rfb.Width, _rfb.Height);
    }

    /// <summary>Copies a rectangle of the framebuffer into the bitmap; its pixels are 0x00RRGGBB, as Bgr32 lays them out.</summary>
    private void Draw(int x, int y, int width, int height)
    {
        lock (_rfb)
        {
            if (_bitmap is null || _bitmap.PixelWidth != _rfb.Width || _bitmap.PixelHeight != _rfb.Height || width == 0 || height == 0) return;
            _bitmap.WritePixels(new Int32Rect(x, y, width, height), _rfb.Pixels, _rfb.Width * 4, x, y);
        }
    }

    private (int X, int Y) Position(MouseEventArgs e)
    {
        var point = e.GetPosition(_image);
        var scaleX = _image.ActualWidth > 0 ? _rfb.Width / _image.ActualWidth : 1;
        var scaleY = _image.ActualHeight > 0 ? _rfb.Height / _image.ActualHeight : 1;
        return ((int)(point.X * scaleX), (int)(point.Y * scaleY));
    }

    private void Pointer(MouseEventArgs e)
    {
        var (x, y) = Position(e);
        Send(Gesture(r => r.Pointer(x, y, _buttons)));
    }

    private static byte Bit(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 4,
        _ => 0,
    };

    private void Key(KeyEventArgs e, bool down)
    {
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        uint? keysym = key switch
        {
            System.Windows.Input.Key.Back => VncKeys.BackSpace,
            System.Windows.Input.Key.Tab => VncKeys.Tab,
            System.Windows.Input.Key.Enter => VncKeys.Return,
            System.Windows.Input.Key.Escape => VncKeys.Escape,
            System.Windows.Input.Key.Delete => VncKeys.Delete,
            System.Windows.Input.Key.Insert => VncKeys.Insert,
            System.Windows.Input.Key.Home => VncKeys.Home,
            System.Windows.Input.Key.End => VncKeys.End,
            System.Windows.Input.Key.PageUp => VncKeys.PageUp,
            System.Windows.Input.Key.PageDown => VncKeys.PageDown,
            System.Windows.Input.Key.Left => VncKeys.Left,
            System.Windows.Input.Key.Up => VncKeys.Up,
            System.Windows.Input.Key.Right => VncKeys.Right,
            System.Windows.Input.Key.Down => VncKeys.Down,
            System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift => VncKeys.Shift,
            System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl => VncKeys.Control,
            System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt => VncKeys.Alt,
            System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin => VncKeys.Super,
            System.Windows.Input.Key.CapsLock => VncKeys.CapsLock,
            System.Windows.Input.Key.Apps => VncKeys.Menu,
            System.Windows.Input.Key.PrintScreen => VncKeys.PrintScreen,
            >= System.Windows.Input.Key.F1 and <= System.Windows.Input.Key.F24 => VncKeys.Function(key - System.Windows.Input.Key.F1 + 1),
            // With Ctrl held no text arrives, so the letter itself is sent; Ctrl+Alt is AltGr, whose
            // text arrives through OnTextInput.
            >= System.Windows.Input.Key.A and <= System.Windows.Input.Key.Z when Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)
                => VncKeys.Character(new Rune('a' + (key - System.Windows.Input.Key.A))),
            _ => null,
        };
        // A key up releases what its key down pressed, whatever the modifiers are by then.
        if (!down) keysym = _pressed.Remove(key, out var released) ? released : null;
        else if (keysym is { } pressed) _pressed[key] = pressed;
        if (keysym is not { } value) return;
        Send(Gesture(r => r.Key(value, down)));
        e.Handled = true;
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        foreach (var rune in e.Text.EnumerateRunes())
        {
            if (Rune.IsControl(rune) || VncKeys.Character(rune) is not { } keysym) continue;
            Send(Gesture(r => [.. r.Key(keysym, true), .. r.Key(keysym, false)]));
        }
        e.Handled = true;
    }

    private byte[] Gesture(Func<RfbClient, byte[]> encode)
    {
        lock (_rfb) return encode(_rfb);
    }

    private void Send(byte[] bytes)
    {
        if (bytes.Length == 0 || _stream is null) return;
        try
        {
            lock (_writeLock) _stream.Write(bytes);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    private void AppLogLine(string message) =>
        Logging.AppLog.Store.Add(LogLevel.Info, LogSource.App, message, _session.Connection.Id, _session.Connection.Name);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _client?.Dispose();
    }
}
