using System.Windows;

namespace MRemoteWin.Logging;

/// <summary>Writes what crashed the program, or failed where no window could show it, to crash.log.</summary>
public static class CrashLog
{
    public static void Install(Application app, string path)
    {
        app.DispatcherUnhandledException += (_, e) => Write(path, e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(path, e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, e) => Write(path, e.Exception);
    }

    public static void Write(string path, Exception error)
    {
        try
        {
            File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {Core.AppInfo.Version}\n{error}\n\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Nowhere left to report it.
        }
    }
}
