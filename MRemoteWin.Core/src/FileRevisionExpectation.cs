/*
 * Record wrapping one connection-file fingerprint, compared by value equality.
 */
namespace MRemoteWin.Core;

public sealed record FileRevisionExpectation(ConnectionFileFingerprint Fingerprint);
