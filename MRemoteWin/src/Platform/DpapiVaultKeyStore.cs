using System.Security.Cryptography;
using MRemoteWin.Core;

namespace MRemoteWin.Platform;

/// <summary>The remembered vault key, protected with DPAPI for the current Windows user.</summary>
public sealed class DpapiVaultKeyStore(string path) : IVaultKeyStore
{
    private static readonly byte[] Entropy = "MRemoteWin vault key"u8.ToArray();

    public byte[]? Load()
    {
        try
        {
            return File.Exists(path) ? ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser) : null;
        }
        catch (CryptographicException)
        {
            // Another user's or machine's key is no key.
            return null;
        }
    }

    /// <summary>Null forgets the key.</summary>
    public void Save(byte[]? key)
    {
        if (key is null)
        {
            File.Delete(path);
            return;
        }
        AtomicFile.Write(path, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
    }
}
