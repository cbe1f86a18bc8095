/*
 * Sorts one line of ssh's own log into a log level by checking its text against fixed phrases.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Logging;

/// <summary>How much a line of ssh's own log (-E, LogLevel=VERBOSE) matters.</summary>
public static class SshLog
{
    private static readonly string[] Errors =
    [
        "Permission denied", "Connection refused", "Connection timed out", "Could not resolve hostname",
        "Host key verification failed", "No route to host", "Connection closed", "Connection reset",
        "Too many authentication failures", "Network is unreachable", "kex_exchange_identification",
    ];

    public static LogLevel Classify(string line)
    {
        // The debug test comes first, so a debug line that mentions an error phrase such as
        // Connection refused stays Debug.
        if (line.StartsWith("debug", StringComparison.Ordinal)) return LogLevel.Debug;
        // Matches anywhere in the line, ignoring case; any one phrase is enough to make the line
        // an error.
        if (Errors.Any(e => line.Contains(e, StringComparison.OrdinalIgnoreCase))) return LogLevel.Error;
        // A line that starts with Warning in any case, or contains WARNING in capitals, counts as
        // a warning; anything else is Info.
        if (line.StartsWith("Warning", StringComparison.OrdinalIgnoreCase) || line.Contains("WARNING", StringComparison.Ordinal))
            return LogLevel.Warning;
        return LogLevel.Info;
    }
}
