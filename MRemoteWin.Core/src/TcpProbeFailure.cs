/*
 * Reasons a TCP probe of a target can fail.
 */
namespace MRemoteWin.Core;

public enum TcpProbeFailure { InvalidTarget, NameNotResolved, Refused, TimedOut, Unreachable, Other }
