/*
 * Hosts the RDP ActiveX control in a WPF pane and runs one session through it. Connect only
 * records the request; Start runs once, when the pane is loaded and has a size, builds an RdpPlan
 * from the connection, credentials and pane size in device pixels, copies it onto the control and
 * connects. The control's events set the session state and log, and a logon error is kept so
 * OnDisconnected can report it. Resize follows the pane while connected, and Dispose disconnects
 * and releases the control and the pane.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Views;

namespace MRemoteWin.Rdp;

/// <summary>
/// An RDP connection in the RDP ActiveX control: the control is hosted in the pane, the
/// connection's <see cref="RdpPlan"/> is applied to its properties, and its events drive the
/// session's state.
/// </summary>
internal sealed class RdpSessionView : ISessionView
{
    private readonly Session _session;
    private readonly WindowsFormsHost _pane = new();
    /// <summary>
    /// Null when no RDP control class is available, in which case Connect fails the session at
    /// once.
    /// </summary>
    private readonly RdpClientHost? _host;
    private RdpPlan? _plan;
    private string? _logonError;
    /// <summary>
    /// Start runs only when _connectRequested is set and _started is not, so the connection starts
    /// at most once however often Loaded and SizeChanged fire.
    /// </summary>
    private bool _connectRequested, _started, _disposed;

    public RdpSessionView(Session session)
    {
        _session = session;
        if (RdpClientHost.AvailableClassId() is not { } classId) return;
        _host = new RdpClientHost(classId) { Dock = System.Windows.Forms.DockStyle.Fill };
        _host.Connected += () =>
        {
            // Each connection, the control's own reconnects too, starts without an earlier logon error.
            _logonError = null;
            _session.SetState(SessionState.Connected);
        };
        _host.LoginComplete += () => Log(LogLevel.Info, Strings.RdpLoggedOn);
        _host.Disconnected += OnDisconnected;
        _host.LogonError += code =>
        {
            // Continuing the logon (-2) and a logon warning (3) are notices, not failures.
            if (code is -2 or 3)
            {
                Log(LogLevel.Info, string.Format(Strings.RdpLogonNotice, code));
                return;
            }
            // Kept so that the following disconnect reports this error instead of the control's
            // generic reason.
            _logonError = string.Format(Strings.RdpLogonError, code);
            Log(LogLevel.Warning, _logonError);
        };
        // A fatal control error fails the session directly, without going through OnDisconnected.
        _host.FatalError += code => _session.Fail(string.Format(Strings.RdpFatalError, code));
        _pane.Child = _host;
        // Both events retry Start, because the pane may get its load or its first size only after
        // Connect; a size change also resizes a connected desktop.
        _pane.Loaded += (_, _) => Start();
        _pane.SizeChanged += (_, _) =>
        {
            Start();
            Resize();
        };
    }

    public FrameworkElement Element => _pane;

    public void Connect()
    {
        if (_host is null)
        {
            _session.Fail(Strings.RdpMissing);
            return;
        }
        _connectRequested = true;
        // The control exists once the pane is loaded, and the desktop's size is known once the
        // pane has one (a tab in the background has none); the connection starts then.
        Start();
    }

    public void FocusSession() => _host?.Focus();

    private void Start()
    {
        // A background tab has zero width or height, so the connection waits for a later size
        // change.
        if (_started || !_connectRequested || _disposed || _host is null
            || !_pane.IsLoaded || _pane.ActualWidth < 1 || _pane.ActualHeight < 1) return;
        // Set before the attempt, so a failed start is reported once and never retried.
        _started = true;
        try
        {
            _host.CreateControl();
            // The pane's size is in device-independent units; multiplying by the DPI scale gives
            // device pixels, for example 800 wide at scale 1.5 becomes 1200.
            var scale = VisualTreeHelper.GetDpi(_pane).DpiScaleX;
            _plan = RdpPlan.From(_session.Connection, _session.Credentials,
                (int)(_pane.ActualWidth * scale), (int)(_pane.ActualHeight * scale), scale);
            // The control is reached through late binding, so a missing member shows up as a
            // RuntimeBinderException and fails the session with the message.
            Apply((dynamic)_host.Ocx, _plan);
            ((dynamic)_host.Ocx).Connect();
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or InvalidCastException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            _session.Fail(string.Format(Strings.RdpStartFailed, e.Message));
        }
    }

    private static void Apply(dynamic ocx, RdpPlan plan)
    {
        ocx.Server = plan.Server;
        ocx.UserName = plan.UserName;
        ocx.Domain = plan.Domain;
        ocx.DesktopWidth = plan.Width;
        ocx.DesktopHeight = plan.Height;
        ocx.ColorDepth = plan.ColorDepth;
        ocx.FullScreen = plan.FullScreen;
        dynamic settings = ocx.AdvancedSettings2;
        settings.RDPPort = plan.Port;
        // An empty password leaves the control's password unset, rather than setting an empty one.
        if (plan.Password.Length > 0) settings.ClearTextPassword = plan.Password;
        settings.SmartSizing = plan.SmartSizing;
        settings.RedirectDrives = plan.RedirectDrives;
        settings.KeyBoardLayoutStr = plan.KeyboardLayout;
        // The properties below came with later versions of the control; an older one goes without.
        Optional(() => settings.RedirectClipboard = plan.RedirectClipboard);
        Optional(() => settings.AuthenticationLevel = plan.AuthenticationLevel);
        Optional(() => settings.ConnectToAdministerServer = plan.ConnectToConsole);
        Optional(() => ocx.SecuredSettings2.AudioRedirectionMode = plan.AudioMode);
        // Gateway settings are touched only when a gateway host is given.
        if (plan.GatewayHost.Length > 0)
        {
            dynamic transport = ocx.TransportSettings;
            transport.GatewayHostname = plan.GatewayHost;
            transport.GatewayUsageMethod = 1;
            transport.GatewayProfileUsageMethod = 1;
        }
        // The scale factors are set through this COM interface, and only when the control
        // implements it.
        if (ocx is IMsRdpExtendedSettings extended)
        {
            // set_Property takes its value by ref as an object, so the factors are boxed into
            // locals first.
            object desktop = plan.DesktopScaleFactor, device = plan.DeviceScaleFactor;
            Optional(() => extended.set_Property("DesktopScaleFactor", ref desktop));
            Optional(() => extended.set_Property("DeviceScaleFactor", ref device));
        }
    }

    /// <summary>
    /// Swallows only COM and binder errors, so a property the control does not support is skipped
    /// and any other exception still propagates.
    /// </summary>
    private static void Optional(Action set)
    {
        try { set(); }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
    }

    /// <summary>A resizable desktop follows the pane.</summary>
    private void Resize()
    {
        // Does nothing unless the plan allows resizing, the control exists and the session is
        // connected.
        if (_plan is not { Resizable: true } plan || _host?.RawOcx is not { } ocx || _session.State.Phase != SessionPhase.Connected) return;
        var scale = VisualTreeHelper.GetDpi(_pane).DpiScaleX;
        // FitSize adjusts the device-pixel size of the pane before it is sent to the control.
        var (width, height) = RdpPlan.FitSize((int)(_pane.ActualWidth * scale), (int)(_pane.ActualHeight * scale));
        Optional(() => ((dynamic)ocx).UpdateSessionDisplaySettings((uint)width, (uint)height,
            RdpPlan.PhysicalMillimetres(width, plan.DesktopScaleFactor), RdpPlan.PhysicalMillimetres(height, plan.DesktopScaleFactor),
            0u, plan.DesktopScaleFactor, plan.DeviceScaleFactor));
    }

    private void OnDisconnected(int reason)
    {
        if (_disposed) return;
        // These stay 0 and empty when the control cannot report an extended reason or a
        // description.
        int extended = 0;
        string description = "";
        if (_host?.RawOcx is { } ocx)
        {
            Optional(() => extended = (int)((dynamic)ocx).ExtendedDisconnectReason);
            Optional(() => description = (string)((dynamic)ocx).GetErrorDescription((uint)reason, (uint)extended));
        }
        // A disconnect the user caused ends the session with no error text and nothing logged.
        if (RdpDisconnect.EndedByUser(reason, extended))
        {
            _session.SetState(SessionState.Disconnected());
            return;
        }
        // The stored logon error, if any, is preferred over the description built from the reason
        // code.
        var text = _logonError ?? RdpDisconnect.Describe(reason, description);
        Log(LogLevel.Error, text);
        _session.SetState(SessionState.Disconnected(text));
    }

    private void Log(LogLevel level, string message) =>
        AppLog.Store.Add(level, LogSource.Rdp, message, _session.Connection.Id, _session.Connection.Name);

    public void Dispose()
    {
        // Repeated calls do nothing; setting _disposed first also makes OnDisconnected ignore the
        // disconnect caused below.
        if (_disposed) return;
        _disposed = true;
        if (_host?.RawOcx is { } ocx)
            Optional(() => ((dynamic)ocx).Disconnect());
        _host?.Dispose();
        _pane.Dispose();
    }

    /// <summary>The control's settings that have no property of their own, such as its scale factors.</summary>
    [ComImport]
    [Guid("302D8188-0052-4807-806A-362B628F9AC5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMsRdpExtendedSettings
    {
        /// <summary>
        /// Sets one named setting of the control; the name is passed as a BSTR and the value by
        /// reference.
        /// </summary>
        void set_Property([MarshalAs(UnmanagedType.BStr)] string name, [In] ref object value);
    }
}
