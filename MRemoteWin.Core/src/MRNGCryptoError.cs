/*
 * Kinds of error an MRNGCrypto operation can report, named by each member.
 */
namespace MRemoteWin.Core;

public enum MRNGCryptoError
{
    InvalidBase64,
    TooShort,
    AuthenticationFailed,
    InvalidUtf8,
}
