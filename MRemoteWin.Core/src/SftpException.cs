namespace MRemoteWin.Core;

/// <summary>An SFTP request that failed; Code is the server's status code, 0 when none was sent.</summary>
public sealed class SftpException(string message, uint code = 0) : IOException(message)
{
    public uint Code { get; } = code;
}
