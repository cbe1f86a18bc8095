/*
 * Encrypts and decrypts credential strings in two formats: AES-GCM with a PBKDF2 key, and AES-CBC
 * with an MD5 key. Both GCM methods build their cipher through Gcm. Every decoding step, from
 * Base64 through decryption to UTF-8, turns its failure into an MRNGCryptoException carrying an
 * error code. Each public method returns an empty string at once for empty input.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace MRemoteWin.Core;

/// <summary>
/// The message is just the error value's name.
/// </summary>
public sealed class MRNGCryptoException(MRNGCryptoError error) : Exception(error.ToString())
{
    public MRNGCryptoError Error { get; } = error;
}

/// <summary>
/// mRemoteNG credential encryption, for reading and writing existing confCons files.
/// The legacy format is AES-CBC with an MD5-derived key; the AEAD format is AES-GCM
/// with a PBKDF2-HMAC-SHA1 key, laid out as salt, nonce, then ciphertext and tag.
/// </summary>
public static class MRNGCrypto
{
    public const string DefaultPassword = "mR3m";
    private const int SaltLength = 16, NonceLength = 16, TagLength = 16;

    public static string DecryptAead(string base64, string password, int iterations)
    {
        if (base64.Length == 0) return "";
        var data = FromBase64(base64);
        // At least one ciphertext byte is required beyond the 48 bytes of salt, nonce and tag, so
        // a 48-byte blob throws TooShort.
        if (data.Length <= SaltLength + NonceLength + TagLength) throw new MRNGCryptoException(MRNGCryptoError.TooShort);
        var salt = data[..SaltLength];
        var nonce = data[SaltLength..(SaltLength + NonceLength)];
        var ct = data[(SaltLength + NonceLength)..];

        var cipher = Gcm(false, password, salt, nonce, iterations);
        // For decryption the output size leaves out the 16-byte tag kept at the end of ct.
        var output = new byte[cipher.GetOutputSize(ct.Length)];
        int produced;
        try
        {
            produced = cipher.ProcessBytes(ct, 0, ct.Length, output, 0);
            // DoFinal checks the tag, so a wrong password or altered data surfaces here as
            // AuthenticationFailed.
            produced += cipher.DoFinal(output, produced);
        }
        catch (InvalidCipherTextException) { throw new MRNGCryptoException(MRNGCryptoError.AuthenticationFailed); }
        return Utf8(output[..produced]);
    }

    public static string EncryptAead(string plaintext, string password, int iterations)
    {
        if (plaintext.Length == 0) return "";
        // A fresh salt and nonce on each call mean the same plaintext gives a different result
        // every time.
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var pt = Encoding.UTF8.GetBytes(plaintext);
        var cipher = Gcm(true, password, salt, nonce, iterations);
        var output = new byte[cipher.GetOutputSize(pt.Length)];
        int produced = cipher.ProcessBytes(pt, 0, pt.Length, output, 0);
        produced += cipher.DoFinal(output, produced);
        // For a 5-byte plaintext the blob is 16 + 16 + 5 + 16 = 53 bytes, which encodes to 72
        // Base64 characters.
        byte[] blob = [.. salt, .. nonce, .. output[..produced]];
        return Convert.ToBase64String(blob);
    }

    public static string DecryptLegacy(string base64, string password)
    {
        if (base64.Length == 0) return "";
        var data = FromBase64(base64);
        // The data must be longer than the 16-byte IV; bad padding raises CryptographicException,
        // which is reported as AuthenticationFailed.
        if (data.Length <= NonceLength) throw new MRNGCryptoException(MRNGCryptoError.TooShort);
        try
        {
            using Aes aes = Aes.Create();
            // MD5 of the UTF-8 password yields a 16-byte key, so this is AES-128.
            aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(password));
            // CBC with PKCS7 padding; the IV is the first 16 bytes.
            var plain = aes.DecryptCbc(data[NonceLength..], data[..NonceLength], PaddingMode.PKCS7);
            return Utf8(plain);
        }
        catch (CryptographicException) { throw new MRNGCryptoException(MRNGCryptoError.AuthenticationFailed); }
    }

    private static GcmBlockCipher Gcm(bool encrypt, string password, byte[] salt, byte[] nonce, int iterations)
    {
        // PBKDF2-HMAC-SHA1, 32-byte key; the salt is also the associated data.
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA1, 32);
        var gcm = new GcmBlockCipher(new AesEngine());
        // The tag is TagLength * 8 = 128 bits, and the 16-byte nonce is passed as it is.
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), TagLength * 8, nonce, salt));
        return gcm;
    }

    private static byte[] FromBase64(string base64)
    {
        // Malformed Base64 becomes InvalidBase64.
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { throw new MRNGCryptoException(MRNGCryptoError.InvalidBase64); }
    }

    // Strict: malformed UTF-8 throws rather than producing U+FFFD.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    private static string Utf8(byte[] bytes)
    {
        // The importer catches MRNGCryptoException, so a password whose plaintext is not valid
        // UTF-8 is left out of the import.
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) { throw new MRNGCryptoException(MRNGCryptoError.InvalidUtf8); }
    }
}
