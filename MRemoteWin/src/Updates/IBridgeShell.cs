namespace MRemoteWin.Updates;

/// <summary>What moving to the installed program needs from the machine.</summary>
public interface IBridgeShell
{
    Task<string> DownloadSetupAsync(Uri url);

    int RunAndWait(string exe, string args);

    bool IsFgInstalled();

    void StartFg();

    void ScheduleSelfUninstall();
}
