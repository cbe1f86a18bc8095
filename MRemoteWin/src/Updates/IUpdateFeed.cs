namespace MRemoteWin.Updates;

/// <summary>Where the program learns of a newer version and fetches it.</summary>
public interface IUpdateFeed
{
    string CurrentVersion { get; }

    /// <summary>False for a copy that was not installed by the installer; it cannot update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>Null when this is the newest version.</summary>
    Task<AvailableUpdate?> CheckAsync();

    /// <summary>Downloads the update; it is applied when the program exits.</summary>
    Task DownloadAsync(AvailableUpdate update, Action<int> progress);
}
