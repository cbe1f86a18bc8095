/*
 * Models one SFTP version 3 packet in one of two modes chosen by the constructor. The
 * parameterless constructor starts an empty buffer that the writing members append to in
 * big-endian order, and Data then returns its bytes. The byte-array constructor wraps received
 * bytes, and the reading members consume them in order through one cursor, throwing the
 * invalid-packet SftpException when a field would run past the end. Strings and byte blocks use a
 * 4-byte length prefix in both directions.
 */
using System.Buffers.Binary;
using System.Text;

namespace MRemoteWin.Core;

/// <summary>
/// One SFTP version 3 packet: built with the writing members, or read from received bytes with the
/// reading ones. Data is every byte of the packet.
/// </summary>
public sealed class SftpPacket
{
    public const byte SSH_FXP_INIT = 1;
    public const byte SSH_FXP_VERSION = 2;
    public const byte SSH_FXP_OPEN = 3;
    public const byte SSH_FXP_CLOSE = 4;
    public const byte SSH_FXP_READ = 5;
    public const byte SSH_FXP_WRITE = 6;
    public const byte SSH_FXP_FSTAT = 8;
    public const byte SSH_FXP_OPENDIR = 11;
    public const byte SSH_FXP_READDIR = 12;
    public const byte SSH_FXP_REMOVE = 13;
    public const byte SSH_FXP_REALPATH = 16;
    public const byte SSH_FXP_RENAME = 18;
    public const byte SSH_FXP_HANDLE = 102;
    public const byte SSH_FXP_DATA = 103;
    public const byte SSH_FXP_NAME = 104;
    public const byte SSH_FXP_ATTRS = 105;
    public const byte SSH_FXP_EXTENDED = 200;

    public const uint SSH_FX_OK = 0;
    public const uint SSH_FX_EOF = 1;
    public const uint SSH_FX_NO_SUCH_FILE = 2;
    public const uint SSH_FX_FILE_ALREADY_EXISTS = 11;

    /// <summary>
    /// Non-null only in a writing packet; the writing members rely on this and are used only on
    /// packets built with the parameterless constructor.
    /// </summary>
    private readonly MemoryStream? _written;
    private readonly byte[] _data = [];
    /// <summary>
    /// Read cursor into _data; every reading member advances it past what it consumed.
    /// </summary>
    private int _position;

    public SftpPacket() => _written = new MemoryStream();

    public SftpPacket(byte[] data) => _data = data;

    /// <summary>
    /// A writing packet returns a fresh copy of what has been written so far on every read of this
    /// property.
    /// </summary>
    public byte[] Data => _written?.ToArray() ?? _data;

    /// <summary>
    /// Always false for a writing packet, whose _data is empty.
    /// </summary>
    public bool HasMore => _position < _data.Length;

    public static SftpException Bad() => new(CoreStrings.SftpInvalidPacket);

    public void Byte(byte value) => _written!.WriteByte(value);

    public void UInt(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        _written!.Write(buffer);
    }

    public void Long(ulong value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
        _written!.Write(buffer);
    }

    public void Bytes(byte[] value)
    {
        // The length goes first, so writing the two bytes of "ab" produces 00 00 00 02 61 62.
        UInt((uint)value.Length);
        _written!.Write(value);
    }

    public void String(string value) => Bytes(Encoding.UTF8.GetBytes(value));

    private ReadOnlySpan<byte> Take(int count)
    {
        // A field that runs past the end means the packet is malformed.
        if (count < 0 || count > _data.Length - _position) throw Bad();
        var span = _data.AsSpan(_position, count);
        _position += count;
        return span;
    }

    public byte Byte() => Take(1)[0];

    public uint UInt() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public ulong Long() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));

    public byte[] Bytes()
    {
        uint length = UInt();
        // A length above int.MaxValue is mapped to -1, so Take rejects it as malformed instead of
        // wrapping it into a negative int.
        return Take(length > int.MaxValue ? -1 : (int)length).ToArray();
    }

    public string String() => Encoding.UTF8.GetString(Bytes());
}
