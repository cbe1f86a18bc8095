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

    /// <summary>A store over the per-user data folder under this folder, as the program makes it.</summary>
    public ConnectionStore Store(int saveDelayMs = Timeout.Infinite) =>
        new(AppPaths.Create(Path, testStorePath: null), Keys, ConnectionTrust.InMemory(),
            action => action(), watchFiles: false, saveDelayMs);
}
