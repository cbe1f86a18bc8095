/*
 * Defines the events an RFB session reports, as nested records under one abstract base, and a
 * failure record that builds a localized message from its kind and detail.
 */
namespace MRemoteWin.Core;

public abstract record RfbEvent
{
    public sealed record Ready(string Name, int Width, int Height) : RfbEvent;
    public sealed record Resized(int Width, int Height) : RfbEvent;
    public sealed record Updated(int X, int Y, int Width, int Height) : RfbEvent;
    public sealed record Bell : RfbEvent;
    public sealed record Clipboard(string Text) : RfbEvent;
    public sealed record Failed(RfbFailure Failure) : RfbEvent;
}

public sealed record RfbFailure(RfbFailureKind Kind, string Detail = "")
{
    /// <summary>
    /// Any kind not matched by a case below gets the protocol-error text, with the detail filled
    /// in.
    /// </summary>
    public string Message => Kind switch
    {
        RfbFailureKind.PasswordRequired => CoreStrings.VncPasswordRequired,
        RfbFailureKind.AuthenticationFailed => Detail.Length == 0 ? CoreStrings.VncAuthFailed : string.Format(CoreStrings.VncAuthFailedReason, Detail),
        RfbFailureKind.UnsupportedSecurity => string.Format(CoreStrings.VncUnsupportedSecurity, Detail),
        RfbFailureKind.Refused => string.Format(CoreStrings.VncRefused, Detail),
        _ => string.Format(CoreStrings.VncProtocolError, Detail)
    };
}
