/*
 * Holds the program's single log store and the two log options that are stored in the settings
 * file. Start reads both options from the settings, replaces the store with one for the logs
 * directory and logs the program's name and version. The setters change the value in memory first
 * and then write it to the settings.
 */
using System.Runtime.InteropServices;
using MRemoteWin.Core;

namespace MRemoteWin.Logging;

/// <summary>The program's one log store, and the log options kept in the settings.</summary>
public static class AppLog
{
    /// <summary>
    /// Stays null until Start runs, so setters called earlier change only the value in memory.
    /// </summary>
    private static string? _settingsPath;

    /// <summary>
    /// Until Start replaces it, this is the store created with null, so entries can be added before
    /// Start.
    /// </summary>
    public static LogStore Store { get; private set; } = new(null);

    public static LogLevel LevelFilter { get; private set; } = LogLevel.Info;

    /// <summary>ssh runs with -v, and its debug lines are kept.</summary>
    public static bool Verbose { get; private set; }

    public static void Start(AppPaths paths)
    {
        _settingsPath = paths.SettingsPath;
        var settings = AppSettings.Load(paths.SettingsPath);
        LevelFilter = settings.LogLevelFilter;
        Verbose = settings.VerboseLogging;
        Store = new LogStore(paths.LogsDirectory);
        Store.Add(LogLevel.Info, LogSource.App, $"{AppInfo.Name} {AppInfo.Version}");
    }

    public static void SetLevelFilter(LogLevel level)
    {
        LevelFilter = level;
        Save(s => s with { LogLevelFilter = level });
    }

    public static void SetVerbose(bool verbose)
    {
        Verbose = verbose;
        Save(s => s with { VerboseLogging = verbose });
    }

    public static LogExportInfo ExportInfo() =>
        new(AppInfo.Version, Environment.OSVersion.Version.ToString(), RuntimeInformation.ProcessArchitecture.ToString());

    private static void Save(Func<AppSettings, AppSettings> change)
    {
        if (_settingsPath is null) return;
        try
        {
            // Reloads the settings file on every change and alters only the one field, so other
            // settings saved in the meantime are kept.
            change(AppSettings.Load(_settingsPath)).Save(_settingsPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A write failure becomes a warning in the log; the value set in memory stays in
            // effect for this run.
            Store.Add(LogLevel.Warning, LogSource.App, e.Message);
        }
    }
}
