namespace MRemoteWin.Core;

/// <summary>
/// Calls back when one file is changed, created, deleted or renamed. The callback runs on a
/// thread-pool thread; callers marshal it themselves.
/// </summary>
public sealed class FileWatcher : IDisposable
{
    private readonly FileSystemWatcher _watcher;

    /// <exception cref="ArgumentException">The path's folder does not exist or cannot be watched.</exception>
    public FileWatcher(string path, Action changed)
    {
        var full = Path.GetFullPath(path);
        // FileSystemWatcher throws ArgumentException for a folder that does not exist.
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(full)!, Path.GetFileName(full))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime,
        };
        _watcher.Changed += (_, _) => changed();
        _watcher.Created += (_, _) => changed();
        _watcher.Deleted += (_, _) => changed();
        _watcher.Renamed += (_, _) => changed();
        try
        {
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            _watcher.Dispose();
            throw new ArgumentException(ex.Message, nameof(path), ex);
        }
    }

    public void Dispose() => _watcher.Dispose();
}
