/*
 * Installs and starts FG. MigrateAsync asks IBridgeShell whether FG is installed. If it is not, it
 * downloads the setup, runs it with --silent and checks again, then launches FG. Failures come
 * back as a message string instead of an exception, and null means FG was started. BridgeShell is
 * the real shell: it works with FG's executable under the user's local application data folder and
 * can queue an uninstall of the running app through a sibling Update.exe.
 */
namespace MRemoteWin.Updates;

public sealed class BridgeInstaller(IBridgeShell shell)
{
    public static readonly Uri PageUrl = new("https://mremotefg.example");
    static readonly Uri DefaultSetupUrl = new("https://mremotefg.example/mRemoteFG-Setup.exe");

    /// <summary>
    /// A null, empty or whitespace override gives the default. Any other string must parse as an
    /// absolute URI or the Uri constructor throws. A local path such as C:\x becomes a file URI,
    /// which DownloadSetupAsync copies instead of downloading.
    /// </summary>
    public static Uri SetupUrl(string? overrideUrl)
    {
        return string.IsNullOrWhiteSpace(overrideUrl) ? DefaultSetupUrl : new Uri(overrideUrl);
    }

    /// <summary>
    /// Offered when FG is already installed or an override URL is set. For example, installed false
    /// with an override of only spaces gives false.
    /// </summary>
    public static bool ShouldOffer(bool installed, string? overrideUrl)
    {
        return installed || !string.IsNullOrWhiteSpace(overrideUrl);
    }

    public async System.Threading.Tasks.Task<string?> MigrateAsync(Uri setupUrl)
    {
        try
        {
            if (!shell.IsFgInstalled())
            {
                var setup = await shell.DownloadSetupAsync(setupUrl);
                var exit = shell.RunAndWait(setup, "--silent");
                if (exit != 0)
                {
                    return string.Format(Strings.BridgeSetupFailed, exit);
                }
                // A zero exit code is not trusted alone: the executable must now exist, otherwise
                // the same failure message is returned.
                if (!shell.IsFgInstalled())
                {
                    return string.Format(Strings.BridgeSetupFailed, exit);
                }
            }

            shell.StartFg();
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or
                                        TaskCanceledException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types become messages: download, file, permission, HttpClient
            // timeout or cancellation, and process-start failures. Any other exception propagates
            // to the caller.
            return ex.Message;
        }
    }
}

internal sealed class BridgeShell : IBridgeShell
{
    static string FgExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "mRemoteFG", "current", "mRemoteFG.exe");

    public async System.Threading.Tasks.Task<string> DownloadSetupAsync(Uri url)
    {
        // A fresh GUID in the name gives each download its own path, so File.Copy, which does not
        // overwrite, does not meet an earlier download.
        var target = Path.Combine(Path.GetTempPath(), $"mRemoteFG-Setup-{Guid.NewGuid():N}.exe");
        if (url.IsFile)
        {
            File.Copy(url.LocalPath, target);
            return target;
        }

        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered. A non-success status throws HttpRequestException, which MigrateAsync
        // turns into a message.
        using var response = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(target);
        await response.Content.CopyToAsync(file);
        return target;
    }

    public int RunAndWait(string exe, string args)
    {
        var info = new System.Diagnostics.ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = false };
        // With UseShellExecute false, Process.Start returns a process or throws, with
        // Win32Exception when the file cannot run, so the null-forgiving operator holds.
        using var process = System.Diagnostics.Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    public bool IsFgInstalled() => File.Exists(FgExe);

    public void StartFg() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = FgExe, UseShellExecute = true });

    public void ScheduleSelfUninstall()
    {
        // Update.exe is looked for one folder above the app's base directory; when it is absent
        // nothing is scheduled.
        var updateExe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe"));
        if (!File.Exists(updateExe)) return;
        // cmd's own parse would eat a leading exe path; "cmd /c C:\Program Files\..." dies on the space.
        var info = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c ping -n 6 127.0.0.1 >nul & \"{updateExe}\" uninstall --silent",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        System.Diagnostics.Process.Start(info);
    }
}
