/*
 * Starts the WPF program by taking over legacy data, building the paths, then applying language,
 * crash logging, theme and logging in that order before showing the main window. On exit it closes
 * the log store, then schedules self-uninstall, applies a pending update, or relaunches.
 */
using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Platform;
using MRemoteWin.Updates;

namespace MRemoteWin;

public partial class App : Application
{
    /// <summary>
    /// Set once in OnStartup and null before then, so nothing may read it earlier.
    /// </summary>
    internal static AppPaths Paths { get; private set; } = null!;

    internal static string? StartupFile { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only the first command-line argument is kept. With no arguments it stays null.
        StartupFile = e.Args.FirstOrDefault();
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The legacy folder's data is taken over once, before any path of this program is used;
        // a test store never takes it. A failed import is tried again at the next start.
        Exception? importFailed = null;
        if (string.IsNullOrEmpty(TestStorePath()))
        {
            try { LegacyImport.Run(appData); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { importFailed = ex; }
        }
        Paths = AppPaths.Create(appData, testStorePath: TestStorePath());
        Directory.CreateDirectory(Paths.DataDirectory);
        // The language is applied before any window exists, so every window is built in the chosen
        // culture.
        Localization.Apply(AppSettings.Load(Paths.SettingsPath).Language);
        CrashLog.Install(this, Paths.CrashLogPath);
        // The import failure is held until here because writing it needs both Paths and the
        // installed crash log.
        if (importFailed is not null) CrashLog.Write(Paths.CrashLogPath, importFailed);
        Theme.Initialize(Paths.SettingsPath);
        AppLog.Start(Paths);
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }

    internal static bool UninstallOnExit { get; set; }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Store.Dispose();
        if (UninstallOnExit)
        {
            new BridgeShell().ScheduleSelfUninstall();
        }
        else if (!VelopackFeed.ApplyPendingOnExit(error => CrashLog.Write(Paths.CrashLogPath, error)))
        {
            // A relaunch happens only when no uninstall was requested and ApplyPendingOnExit
            // returned false.
            Localization.RelaunchIfRequested();
        }

        base.OnExit(e);
    }

    private static string? TestStorePath() =>
        Environment.GetEnvironmentVariable("MRM_STORE_PATH");
}
