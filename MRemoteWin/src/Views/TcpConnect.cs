using System.Net.Sockets;
using MRemoteWin.Core;

namespace MRemoteWin.Views;

/// <summary>The TCP connection of the session views that speak their protocol themselves.</summary>
internal static class TcpConnect
{
    /// <summary>Connects to the connection's host and port, giving up after the connection test's timeout.</summary>
    public static async Task OpenAsync(ConnectionItem item, TcpClient client, CancellationToken stop)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(TcpProbe.DefaultTimeout);
        await client.ConnectAsync(item.Host, item.Port, timeout.Token);
    }
}
