using System.Runtime.InteropServices;

namespace MRemoteWin.Rdp;

/// <summary>
/// Implements the RDP ActiveX event interface that <see cref="RdpClientHost.CreateSink"/> wires to the
/// control, and passes each event on to the host.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    private readonly RdpClientHost _host;

    public RdpEventSink(RdpClientHost host) => _host = host;

    /// <summary>
    /// Events with no counterpart on the host are left empty.
    /// </summary>
    public void OnConnecting()
    {
    }

    public void OnConnected() => _host.RaiseConnected();

    public void OnLoginComplete() => _host.RaiseLoginComplete();

    public void OnDisconnected(int discReason) => _host.RaiseDisconnected(discReason);

    public void OnRequestLeaveFullScreen()
    {
    }

    public void OnFatalError(int errorCode) => _host.RaiseFatalError(errorCode);

    public void OnLogonError(int lError) => _host.RaiseLogonError(lError);
}
