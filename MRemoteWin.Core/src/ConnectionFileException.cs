/*
 * Builds the exception thrown when a connection file cannot be read, with a Kind so callers can
 * tell the cases apart; the two fixed kinds take their message from CoreStrings.
 */
namespace MRemoteWin.Core;

/// <summary>Why a connection file could not be read.</summary>
public sealed class ConnectionFileException(ConnectionFileErrorKind kind, string message) : Exception(message)
{
    public ConnectionFileErrorKind Kind { get; } = kind;

    /// <summary>
    /// Only the unreadable case takes a caller's message; the other factories always use the fixed,
    /// localised text.
    /// </summary>
    public static ConnectionFileException Unreadable(string message) => new(ConnectionFileErrorKind.Unreadable, message);

    public static ConnectionFileException NewerVersion() => new(ConnectionFileErrorKind.NewerVersion, CoreStrings.NewerVersion);

    public static ConnectionFileException NotAConnectionFile() => new(ConnectionFileErrorKind.NotAConnectionFile, CoreStrings.NotAConnectionFile);
}
