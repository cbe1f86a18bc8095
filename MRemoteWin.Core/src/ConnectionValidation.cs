namespace MRemoteWin.Core;

public static class ConnectionValidation
{
    /// <summary>Upper bound on <see cref="RdpSettings.IdleMinutes"/>: one week.</summary>
    public const int MaxIdleMinutes = 10080;

    /// <summary>Why a connection item cannot run, or null when it is valid.</summary>
    public static string? Error(ConnectionItem item)
    {
        if (item.IsFolder) return null;
        // ext-app items launch an external program; host and port stay optional.
        if (item.Proto == ConnectionProtocol.ExtApp) return null;
        // Checked before the protocol branches, so an SSH item with a bad port reports the port
        // error and not its SSH options.
        if (item.Port is < 1 or > 65535) return CoreStrings.InvalidPort;
        if (item.Proto == ConnectionProtocol.Ssh) return SshOptions.ValidationError(item.Ssh);
        // Protocols other than RDP and SSH need only a valid port.
        if (item.Proto is not ConnectionProtocol.Rdp) return null;
        if (item.Rdp.ColorDepth is not (8 or 15 or 16 or 24 or 32))
            return CoreStrings.InvalidColorDepth;
        // A negative value or more than one week is rejected; 0 means no idle logoff.
        if (item.Rdp.IdleMinutes is < 0 or > MaxIdleMinutes)
            return CoreStrings.InvalidIdleMinutes;
        return null;
    }
}
