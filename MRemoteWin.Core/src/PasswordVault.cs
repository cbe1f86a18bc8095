using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MRemoteWin.Core;

/// <summary>
/// Both load and save copy the key, so callers can zero their own arrays without touching the
/// stored one.
/// </summary>
public sealed class MemoryVaultKeyStore : IVaultKeyStore
{
    private byte[]? _key;

    public byte[]? Load() => _key?.ToArray();
    public void Save(byte[]? key) => _key = key?.ToArray();
}

public sealed class PasswordVaultException(VaultError error) : Exception
{
    public VaultError Error { get; } = error;
}

public sealed class PasswordVault
{
    public string FilePath { get; }

    // What we write each time; an existing file may say otherwise
    public const int Iterations = 600_000;

    // Below the first, a captured file is brute-forceable at hardware speed.
    // Above the second PBKDF2 runs for minutes on every unlock: denial of service.
    internal const int MinIterations = 100_000;
    /// <summary>
    /// Counts outside MinIterations to MaxIterations make a file count as corrupt when it is read.
    /// </summary>
    internal const int MaxIterations = 10_000_000;

    // AES-GCM standard sizes
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public PasswordVault(string path, VersionedBackups? backups = null)
        : this(path, Iterations, backups: backups) { }

    /// <summary>
    /// The write delegate and the target count can be replaced; a file read at a lower count is
    /// rekeyed up to the target.
    /// </summary>
    internal PasswordVault(string path, int targetIterations,
        Action<string, byte[]>? write = null, VersionedBackups? backups = null)
    {
        FilePath = path;
        _targetIterations = targetIterations;
        _write = write ?? AtomicFile.Write;
        _backups = backups;
    }

    private readonly int _targetIterations;
    private readonly Action<string, byte[]> _write;

    private readonly VersionedBackups? _backups;

    public bool Exists => File.Exists(FilePath);
    public bool IsUnlocked => _key is not null;

    private byte[] _salt = [];
    private int _iterations = Iterations;
    private byte[]? _key;
    private Dictionary<Guid, string> _passwords = [];

    /// <summary>A copy of the key, for callers that hold their own state.</summary>
    public byte[]? KeyData => _key?.ToArray();

    public void Create(string masterPassword) => Rekey(masterPassword, []);

    public void Unlock(string masterPassword)
    {
        // ReadFile throws Corrupt before any key work is done, so a bad file is never mistaken for
        // a wrong password.
        var values = ReadFile();
        Open(values, DeriveKey(masterPassword, values.Salt, values.Iterations));

        // A file written at a lower count (or by an older build) gets upgraded
        // here, while we still hold the password. Failing just means we stay
        // at the lower count until the next unlock.
        if (values.Iterations < _targetIterations)
            try { Rekey(masterPassword); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Unlock(byte[] keyData)
    {
        // A supplied key is copied, and it is checked only by whether decryption succeeds.
        Open(ReadFile(), keyData.ToArray());
    }

    public void ChangeMasterPassword(string newPassword)
    {
        if (!IsUnlocked) throw new PasswordVaultException(VaultError.Locked);
        Rekey(newPassword);
    }

    public string? Password(Guid id) => _passwords.GetValueOrDefault(id);
    public bool HasPassword(Guid id) => _passwords.ContainsKey(id);

    /// <summary>
    /// The key is zeroed in place before the reference is dropped, so copies handed out earlier by
    /// KeyData are not affected.
    /// </summary>
    public void Lock()
    {
        if (_key is not null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
        _passwords.Clear();
    }

    /// <summary>
    /// An empty or null password removes the entry instead of storing it.
    /// </summary>
    public void SetPassword(string password, Guid id)
    {
        if (!IsUnlocked) throw new PasswordVaultException(VaultError.Locked);

        // Changes go to a copy, and Commit adopts it only after the write succeeds, so a failed
        // write leaves memory matching the file.
        var passwords = new Dictionary<Guid, string>(_passwords);
        if (string.IsNullOrEmpty(password)) passwords.Remove(id);
        else passwords[id] = password;

        Commit(passwords, _salt, _iterations, _key!);
    }

    /// <summary>
    /// One write for any number of passwords. Setting them one at a time would
    /// write the file once each, which is why this is a batch operation.
    /// </summary>
    public void SetPasswords(IReadOnlyDictionary<Guid, string> values)
    {
        if (!IsUnlocked) throw new PasswordVaultException(VaultError.Locked);

        var passwords = new Dictionary<Guid, string>(_passwords);
        foreach (var (id, password) in values)
            if (password.Length > 0) passwords[id] = password;

        Commit(passwords, _salt, _iterations, _key!);
    }

    /// <summary>
    /// A file that can't be opened isn't one this password unlocked, so it is
    /// moved rather than destroyed. Forgetting happens after the move succeeds:
    /// dropping the key over a file nothing has touched would strand it.
    /// </summary>
    public void MoveAsideCorrupt()
    {
        // An earlier .corrupt file is replaced.
        if (Exists) File.Move(FilePath, FilePath + ".corrupt", overwrite: true);
        Forget();
    }

    public void Delete()
    {
        if (Exists)
        {
            // A backup is taken before deletion, so the encrypted file can still be recovered.
            _backups?.Capture(FilePath);
            File.Delete(FilePath);
        }
        Forget();
    }

    private void Forget()
    {
        _key = null;
        _passwords = [];
    }

    /// <summary>
    /// Every rekey uses a fresh salt and the target count, so the old key stops working on the new
    /// file.
    /// </summary>
    private void Rekey(string password, Dictionary<Guid, string>? passwords = null)
    {
        var salt = RandomNumberGenerator.GetBytes(TagSize);
        var key = DeriveKey(password, salt, _targetIterations);
        Commit(passwords ?? _passwords, salt, _targetIterations, key);
    }

    /// <summary>
    /// Anything that isn't JSON, or lacks the salt and sealed box, isn't a vault.
    /// Without this, decode's lenient parsing would treat it as a fresh install,
    /// and a restart would then overwrite the file that was actually there.
    /// </summary>
    private FileFormat ReadFile()
    {
        try { return Decode(File.ReadAllBytes(FilePath)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new PasswordVaultException(VaultError.Corrupt); }
    }

    private static FileFormat Decode(byte[] data)
    {
        FileFormat file;
        // A JSON null document gives null, which the check below rejects.
        try { file = JsonSerializer.Deserialize<FileFormat>(data)!; }
        catch (JsonException) { throw new PasswordVaultException(VaultError.Corrupt); }

        // An absurd count would spin PBKDF2 for minutes, but a low one would let
        // a captured file be brute-forced at hardware speed.
        if (file?.Salt is null || file.Sealed is null
            || file.Iterations is < MinIterations or > MaxIterations)
            throw new PasswordVaultException(VaultError.Corrupt);
        return file;
    }

    private static Dictionary<Guid, string> DecryptPasswords(FileFormat file, byte[] key)
    {
        byte[] plain;
        // The key is checked only by the GCM tag, so a wrong password and tampered bytes produce
        // the same error.
        try { plain = Unseal(key, file.Sealed!); }
        // AesGcm failures are CryptographicException; a box too short is ours.
        // Anything else is a real fault and should not be reported as a wrong password.
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        { throw new PasswordVaultException(VaultError.WrongPassword); }

        // A vault that sealed fine but isn't the expected shape is corrupt,
        // not empty. Returning empty here let a mangled-but-authentic vault
        // be treated as fresh and overwritten.
        Dictionary<string, string>? map;
        try { map = JsonSerializer.Deserialize<Dictionary<string, string>>(plain); }
        catch (JsonException) { throw new PasswordVaultException(VaultError.Corrupt); }
        if (map is null) throw new PasswordVaultException(VaultError.Corrupt);

        var result = new Dictionary<Guid, string>();
        foreach (var (idString, value) in map)
            if (Guid.TryParse(idString, out var id)) result[id] = value;
        return result;
    }

    private void Open(FileFormat file, byte[] key)
    {
        // Decryption comes first, so a failure leaves the previous state in place.
        _passwords = DecryptPasswords(file, key);
        _salt = file.Salt!;
        _iterations = file.Iterations;
        _key = key;
    }

    /// <summary>Decrypts eagerly: a successful adoption means these passwords work.</summary>
    public void Restore(byte[] data, string masterPassword)
    {
        // `data` may come from untrusted import: adopt only on successful decrypt
        var values = Decode(data);
        // The imported file must meet the same iteration bounds, which caps how long this
        // derivation can take.
        var key = DeriveKey(masterPassword, values.Salt!, values.Iterations);
        var passwords = DecryptPasswords(values, key);
        // The file is rewritten under a fresh salt and the target count, not stored as the
        // imported bytes.
        Rekey(masterPassword, passwords);
    }

    public void RemovePasswords(IEnumerable<Guid> ids)
    {
        if (_key is null) throw new PasswordVaultException(VaultError.Locked);
        var passwords = new Dictionary<Guid, string>(_passwords);
        foreach (var id in ids) passwords.Remove(id);
        // Nothing is written when none of the ids were present.
        if (passwords.Count != _passwords.Count)
            Commit(passwords, _salt, _iterations, _key);
    }

    private void Commit(Dictionary<Guid, string> passwords, byte[] salt, int iterations, byte[] key)
    {
        var map = passwords.ToDictionary(p => ConnectionJson.IdString(p.Key), p => p.Value);
        var data = JsonSerializer.SerializeToUtf8Bytes(new FileFormat
        {
            Salt = salt, Iterations = iterations,
            Sealed = Seal(key, JsonSerializer.SerializeToUtf8Bytes(map)),
        });

        // Save the encrypted bytes about to be replaced.
        _backups?.Capture(FilePath);
        // Fields are updated only after the write returns; if it throws, the vault keeps its
        // previous state.
        _write(FilePath, data);
        _passwords = passwords;
        _salt = salt;
        _iterations = iterations;
        _key = key;
    }

    // MARK: - Crypto

    // Layout: nonce || ciphertext || tag
    private static byte[] Seal(byte[] key, byte[] plain)
    {
        // A fresh random nonce on every seal means the same key never encrypts twice with the same
        // nonce.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);

        return [.. nonce, .. cipher, .. tag];
    }

    private static byte[] Unseal(byte[] key, byte[] box)
    {
        // A box of exactly 28 bytes holds an empty ciphertext.
        if (box.Length < NonceSize + TagSize) throw new CryptographicException("sealed box too short");

        var nonce = box[..NonceSize];
        var cipher = box[NonceSize..^TagSize];
        var tag = box[^TagSize..];

        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    /// <summary>
    /// This always returns a 32-byte key, which selects AES-256 in AesGcm.
    /// </summary>
    internal static byte[] DeriveKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    // The external record.

    private sealed class FileFormat
    {
        [JsonPropertyName("salt")] public byte[]? Salt { get; set; }
        [JsonPropertyName("iterations")] public int Iterations { get; set; }
        [JsonPropertyName("sealed")] public byte[]? Sealed { get; set; }
        /// <summary>
        /// Files read without this field get 1, and its value is never checked when reading.
        /// </summary>
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
    }
}
