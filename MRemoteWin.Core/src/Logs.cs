namespace MRemoteWin.Core;

/// <summary>One structured log entry.</summary>
/// <param name="Id">Unique entry id.</param>
/// <param name="Date">When the entry was written.</param>
/// <param name="Level">Informational, warning or error.</param>
/// <param name="Source">Origin of the entry (app, profiles, rdp, credentials, session, system).</param>
/// <param name="ConnectionId">The connection involved, if any.</param>
/// <param name="ConnectionName">Cached name of that connection, if any.</param>
/// <param name="Message">Message text.</param>
public sealed record LogEntry(
    Guid Id,
    DateTimeOffset Date,
    LogLevel Level,
    LogSource Source,
    Guid? ConnectionId,
    string? ConnectionName,
    string Message);

/// <summary>Fixed English log labels: never Warning, and no translation of these internal
/// labels.</summary>
public static class LogLabels
{
    /// <summary>The fixed uppercase label for a level (INFO, WARN, ERROR, DEBUG).</summary>
    public static string Label(this LogLevel level) => level switch
    {
        LogLevel.Debug => "DEBUG",
        LogLevel.Info => "INFO",
        LogLevel.Warning => "WARN",
        _ => "ERROR",
    };

    /// <summary>The fixed uppercase label for a source (APP, PROFILES, RDP, CREDENTIALS,
    /// SESSION, SYSTEM).</summary>
    public static string Label(this LogSource source) => source.ToString().ToUpperInvariant();
}

/// <summary>System metadata for a log export: app version, OS version and architecture.
/// The frontend passes these in.</summary>
/// <param name="AppVersion">The app version string.</param>
/// <param name="OsVersion">The OS version string, for example Windows 10.0.19045.</param>
/// <param name="Architecture">The process architecture, for example X64 or Arm64.</param>
public sealed record LogExportInfo(string AppVersion, string OsVersion, string Architecture);
