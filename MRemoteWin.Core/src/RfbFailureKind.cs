/*
 * Kinds of failure an RFB connection attempt can report.
 */
namespace MRemoteWin.Core;

public enum RfbFailureKind
{
    PasswordRequired,
    AuthenticationFailed,
    UnsupportedSecurity,
    Refused,
    ProtocolError,
}
