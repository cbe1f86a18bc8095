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

    /// <summary>A store over the per-user data folder under this folder, as the program makes it.</summary>
    public ConnectionStore Store(int saveDelayMs = Timeout.Infinite) =>
        new(AppPaths.Create(Path, testStorePath: null), new MemoryKeyStore(), ConnectionTrust.InMemory(),
            action => action(), watchFiles: false, saveDelayMs);
}

/// <summary>Keeps the remembered vault key in memory.</summary>
internal sealed class MemoryKeyStore : IVaultKeyStore
{
    private byte[]? _key;

    public byte[]? Load() => _key;

    public void Save(byte[] key) => _key = key;
}
