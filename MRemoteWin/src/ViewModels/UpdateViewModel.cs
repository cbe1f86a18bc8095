/*
 * Drives the update dialog. InstallAsync downloads through IUpdateFeed while reporting progress.
 * Install, Skip and Later each record Choice and raise Finished, whose listener then reads the
 * choice. All three commands are disabled while a download runs, and a failed download leaves the
 * dialog open with an error.
 */
using System.Windows.Input;
using MRemoteWin.Updates;

namespace MRemoteWin.ViewModels;

public sealed class UpdateViewModel : ObservableObject
{
    readonly IUpdateFeed _feed;
    readonly AvailableUpdate _update;
    int _progress;
    bool _isDownloading;
    string? _error;

    public UpdateViewModel(IUpdateFeed feed, AvailableUpdate update)
    {
        _feed = feed;
        _update = update;
        Versions = string.Format(Strings.UpdateVersions, feed.CurrentVersion, update.Version);
        // The task is discarded because InstallAsync catches download failures itself.
        InstallCommand = new RelayCommand(() => _ = InstallAsync(), () => !IsDownloading);
        SkipCommand = new RelayCommand(Skip, () => !IsDownloading);
        LaterCommand = new RelayCommand(Later, () => !IsDownloading);
    }

    public string Versions { get; }
    public string? Notes => _update.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(_update.Notes);

    public int Progress
    {
        get => _progress;
        private set
        {
            if (Set(ref _progress, value)) OnPropertyChanged(nameof(ProgressText));
        }
    }

    public string ProgressText => string.Format(Strings.UpdateDownloading, Progress);

    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            if (!Set(ref _isDownloading, value)) return;
            // Asks the WPF CommandManager to re-query CanExecute, so the three commands enable or
            // disable with the download state.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public UpdateChoice Choice { get; private set; }

    public event Action? Finished;

    public RelayCommand InstallCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand LaterCommand { get; }

    public async Task InstallAsync()
    {
        // Guards against a second start while a download is running.
        if (IsDownloading) return;
        IsDownloading = true;
        Error = null;
        try
        {
            await _feed.DownloadAsync(_update, p => Progress = p);
        }
        catch (Exception ex)
        {
            Error = string.Format(Strings.UpdateDownloadFailed, ex.Message);
            // Returning here skips Finish, so the dialog stays open for a retry; the finally block
            // still clears IsDownloading first.
            return;
        }
        finally
        {
            IsDownloading = false;
        }
        Finish(UpdateChoice.Install);
    }

    public void Skip() => Finish(UpdateChoice.Skip);
    public void Later() => Finish(UpdateChoice.Later);

    void Finish(UpdateChoice choice)
    {
        Choice = choice;
        Finished?.Invoke();
    }
}
