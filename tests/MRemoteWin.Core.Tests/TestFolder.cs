using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

/// <summary>A fresh folder under the system's temporary folder, deleted with its contents.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("mrm-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }

    public MemoryVaultKeyStore Keys { get; } = new();

    /// <summary>
    /// A store over the per-user data folder under this folder, as the program makes it; by default
    /// it neither saves by itself nor watches its file, so each test says when that happens.
    /// </summary>
    public ConnectionStore Store(int saveDelayMs = Timeout.Infinite, bool watchFiles = false, Action<Action>? post = null) =>
        new(AppPaths.Create(Path, testStorePath: null), Keys, ConnectionTrust.InMemory(),
            post ?? (action => action()), watchFiles, saveDelayMs);
}
