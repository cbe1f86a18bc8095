using System.Windows.Forms;
using Microsoft.Win32;

namespace MRemoteWin.Rdp;

public sealed class RdpClientHost : AxHost
{
    /// <summary>Candidate ocx classes, in order of preference.</summary>
    internal static readonly string[] ClassIds =
    [
        "1df7c823-b2d4-4b54-975a-f2ac5d7cf8b8",
        "a0c63c30-f08d-4ab4-907c-34905d770c7d",
        "8b918b82-7985-4c24-89df-c33ad2bbfbcd",
    ];

    /// <summary>The first class that is registered on this machine.</summary>
    public static string? AvailableClassId() =>
        ClassIds.FirstOrDefault(id =>
        {
            // The control counts as available only when its in-process server is registered.
            using var key = Registry.ClassesRoot.OpenSubKey($"CLSID\\{{{id}}}\\InprocServer32");
            return key is not null;
        });

    private ConnectionPointCookie? _cookie;

    public RdpClientHost(string clsid) : base(clsid)
    {
    }

    public object Ocx => GetOcx() ?? throw new InvalidOperationException("RDP control not created");

    /// <summary>The control, or null while it has not been created.</summary>
    public object? RawOcx => GetOcx();

    public event Action? Connected;
    public event Action? LoginComplete;
    public event Action<int>? Disconnected;
    public event Action<int>? LogonError;
    public event Action<int>? FatalError;

    internal void RaiseConnected() => Connected?.Invoke();
    internal void RaiseLoginComplete() => LoginComplete?.Invoke();
    internal void RaiseDisconnected(int reason) => Disconnected?.Invoke(reason);
    internal void RaiseLogonError(int error) => LogonError?.Invoke(error);
    internal void RaiseFatalError(int error) => FatalError?.Invoke(error);

    /// <summary>
    /// Without a sink the host still works, but none of its events are ever raised.
    /// </summary>
    protected override void CreateSink()
    {
        try
        {
            _cookie = new ConnectionPointCookie(GetOcx(), new RdpEventSink(this), typeof(IMsTscAxEvents));
        }
        catch (Exception)
        {
            // The control's events could not be connected; it then runs without callbacks.
            _cookie = null;
        }
    }

    protected override void DetachSink()
    {
        // Releases the event connection so the control holds no reference to the sink.
        _cookie?.Disconnect();
        _cookie = null;
    }
}
