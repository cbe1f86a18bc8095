namespace MRemoteWin.Core;

/// <summary>Platform credential-store port for the vault key-file.</summary>
public interface IVaultKeyStore
{
    /// <summary>The stored key, or null when none has been saved yet.</summary>
    byte[]? Load();
    /// <summary>
    /// The key parameter is non-nullable; a missing key shows up only as Load returning null.
    /// </summary>
    void Save(byte[] key);
}
