using Velopack;

namespace MRemoteWin.Updates;

/// <summary>The update feed served by Velopack.</summary>
public sealed class VelopackFeed : IUpdateFeed
{
    private readonly UpdateManager _manager;
    private readonly Dictionary<string, UpdateInfo> _found = [];

    private VelopackFeed(UpdateManager manager) => _manager = manager;

    public static VelopackFeed Create(string source) => new(new UpdateManager(source));

    public string CurrentVersion => _manager.CurrentVersion?.ToString() ?? Core.AppInfo.Version;

    public bool IsInstalled => _manager.IsInstalled;

    public async Task<AvailableUpdate?> CheckAsync()
    {
        if (await _manager.CheckForUpdatesAsync() is not { } info) return null;
        var version = info.TargetFullRelease.Version.ToString();
        _found[version] = info;
        return new AvailableUpdate(version, info.TargetFullRelease.NotesMarkdown);
    }

    public Task DownloadAsync(AvailableUpdate update, Action<int> progress) =>
        _manager.DownloadUpdatesAsync(_found[update.Version], progress);

    /// <summary>
    /// Applies a downloaded update once this process has exited, and starts the new version. True when one was pending;
    /// a failure is handed to <paramref name="failed"/>.
    /// </summary>
    public static bool ApplyPendingOnExit(Action<Exception> failed)
    {
        try
        {
            var manager = new UpdateManager(UpdatePolicy.Source(Environment.GetEnvironmentVariable("MRM_UPDATE_URL")));
            if (!manager.IsInstalled || manager.UpdatePendingRestart is not { } pending) return false;
            manager.WaitExitThenApplyUpdates(pending, silent: true, restart: true);
            return true;
        }
        catch (Exception e)
        {
            failed(e);
            return false;
        }
    }
}
