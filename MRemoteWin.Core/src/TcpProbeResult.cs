/*
 * Records one TCP probe; success means a connected address was recorded.
 */
namespace MRemoteWin.Core;

public sealed record TcpProbeResult(string Host, int Port, IReadOnlyList<string> Addresses, string? ConnectedAddress,
    int ElapsedMilliseconds, TcpProbeFailure? Failure, int ErrorCode = 0)
{
    public bool Succeeded => ConnectedAddress is not null;
}
