using MRemoteWin.Core;
using MRemoteWin.Views;

namespace MRemoteWin.Updates;

/// <summary>
/// Looks for a newer version, at launch and on request, and offers it; versions the user skipped
/// are kept in the settings and not offered at launch again.
/// </summary>
public sealed class UpdateChecker(IUpdateFeed feed, Dialogs dialogs, bool enabled, string settingsPath, LogStore log, Action exitApp)
{
    bool _busy;

    public Task CheckAtLaunchAsync() => enabled ? CheckAsync(atLaunch: true) : Task.CompletedTask;

    /// <summary>From the menu: also says when there is nothing new, or why no check is made.</summary>
    public Task CheckNowAsync()
    {
        if (enabled) return CheckAsync(atLaunch: false);
        dialogs.Info(Strings.UpdatesTitle, Strings.UpdatesNotInstalled);
        return Task.CompletedTask;
    }

    async Task CheckAsync(bool atLaunch)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var update = await feed.CheckAsync();
            if (update is null || atLaunch && AppSettings.Load(settingsPath).SkippedVersions.Contains(update.Version))
            {
                if (!atLaunch) dialogs.Info(Strings.UpdatesTitle, string.Format(Strings.UpdatesNone, feed.CurrentVersion));
                return;
            }
            switch (dialogs.Update(feed, update))
            {
                case UpdateChoice.Install:
                    log.Add(LogLevel.Info, LogSource.App, string.Format(Strings.LogUpdateInstalling, update.Version));
                    exitApp();
                    break;
                case UpdateChoice.Skip:
                    var settings = AppSettings.Load(settingsPath);
                    (settings with { SkippedVersions = [.. settings.SkippedVersions, update.Version] }).Save(settingsPath);
                    break;
            }
        }
        catch (Exception e)
        {
            // An unreachable feed must not disturb the launch; on request it is shown.
            log.Add(LogLevel.Warning, LogSource.App, string.Format(Strings.LogUpdateFailed, e.Message));
            if (!atLaunch) dialogs.Error(string.Format(Strings.LogUpdateFailed, e.Message));
        }
        finally
        {
            _busy = false;
        }
    }
}
