using System.Runtime.InteropServices;

namespace MRemoteWin.Rdp;

/// <summary>
/// The RDP ActiveX control's event dispinterface (mstscax.dll), with the dispatch ids of the events
/// <see cref="RdpEventSink"/> implements.
/// </summary>
[ComImport]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(9)] void OnRequestLeaveFullScreen();
    [DispId(10)] void OnFatalError(int errorCode);
    [DispId(22)] void OnLogonError(int lError);
}
