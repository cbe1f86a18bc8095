using MRemoteWin.Core;

namespace MRemoteWin.Rdp;

/// <summary>
/// Interpreting what an RDP disconnect said.
/// </summary>
public static class RdpDisconnect
{
    /// <summary>
    /// True when the disconnect is the user ending the connection rather than a failure.
    /// </summary>
    public static bool EndedByUser(int reason, int extendedReason) =>
        reason == 1 || extendedReason is 11 or 12;

    /// <summary>
    /// The server's own description where it gave one, otherwise the bare reason code.
    /// </summary>
    public static string Describe(int reason, string description)
    {
        // Blank or whitespace-only descriptions count as none given.
        if (!string.IsNullOrWhiteSpace(description))
            return description.Trim();
        return string.Format(Strings.RdpReasonCode, reason);
    }
}
