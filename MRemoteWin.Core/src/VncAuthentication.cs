namespace MRemoteWin.Core;

/// <summary>
/// RFC 6143 section 7.2.2 VNC authentication: the 16-byte challenge, DES-encrypted with the
/// password as key -- but with each key byte's bit order reversed, a quirk of the protocol.
/// The 16-byte challenge is two independent 8-byte blocks, both encrypted with the same key.
/// </summary>
public static class VncAuthentication
{
    /// <summary>
    /// RFC 6143 §7.2.2: the challenge encrypted with the password as an 8-byte DES key, first eight
    /// bytes of the password, zero-padded when shorter (DES.Create().Key requires exactly eight).
    /// </summary>
    public static byte[] Response(byte[] challenge, string password)
    {
        byte[] key = new byte[8];
        // Only the first 8 bytes are used, so a multi-byte UTF-8 character can be cut partway
        // through.
        byte[] passBytes = System.Text.Encoding.UTF8.GetBytes(password);
        for (int i = 0; i < Math.Min(8, passBytes.Length); i++)
            key[i] = ReverseBits(passBytes[i]);

        try
        {
            using var des = System.Security.Cryptography.DES.Create();
            des.Key = key;
            // ECB with no padding encrypts each 8-byte block of the challenge on its own, which
            // gives a 16-byte response.
            return des.EncryptEcb(challenge, System.Security.Cryptography.PaddingMode.None);
        }
        catch (System.Security.Cryptography.CryptographicException problem)
        {
            throw new InvalidOperationException(problem.Message, problem);  // a provider-level encryption failure, surfaced as a domain exception rather than a raw crypto one
        }
    }

    /// <summary>
    /// Reverses the bit order of a byte (bit 0 <-> bit 7, bit 1 <-> bit 6, ...) -- the VNC-mandated
    /// DES key transformation Response applies to each password byte.
    /// </summary>
    internal static byte ReverseBits(byte b)
    {
        byte result = 0;
        for (int i = 0; i < 8; i++)
        {
            // For example, 0x01 becomes 0x80 and 0x31 becomes 0x8C.
            result = (byte)((result << 1) | (b & 1));
            b >>= 1;
        }
        return result;
    }
}
