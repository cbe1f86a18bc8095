using MRemoteWin.Core;

namespace MRemoteWin;

/// <summary>
/// The connection files opened before, newest first, kept in the settings (in memory only without
/// a settings path); the launch reopens the newest one.
/// </summary>
public sealed class FileHistory(string? settingsPath)
{
    private const int Limit = 10;

    private List<string> _recent = settingsPath is null ? [] : [.. AppSettings.Load(settingsPath).RecentFiles];

    public IReadOnlyList<string> Recent => _recent;

    /// <summary>Loads the file named on the command line, else the one open last, else the default file.</summary>
    public bool Launch(ConnectionStore store, string? startupFile)
    {
        var loaded = store.LoadAtLaunch(startupFile ?? _recent.FirstOrDefault(File.Exists));
        Remember(store.FilePath);
        return loaded;
    }

    public void Remember(string path)
    {
        var full = Path.GetFullPath(path);
        Update([full, .. _recent.Where(p => !string.Equals(p, full, StringComparison.OrdinalIgnoreCase))]);
    }

    public void Forget(string path) =>
        Update([.. _recent.Where(p => !string.Equals(p, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))]);

    private void Update(List<string> recent)
    {
        _recent = recent.Take(Limit).ToList();
        if (settingsPath is not null)
        {
            try
            {
                (AppSettings.Load(settingsPath) with { RecentFiles = [.. _recent] }).Save(settingsPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The list still works for this run.
            }
        }
    }
}
