/*
 * Speaks SFTP version 3 over a pair of byte streams, one request at a time. Each public operation
 * holds the _operations lock, and Request stamps a new id, sends the packet through Send and reads
 * exactly one reply through Receive, matching its id. Status, Expect and Attrs then decode the
 * reply and throw on any type, count or flag the code does not expect. Initialize must run first
 * to learn SupportsOverwrite. Uploads and downloads go through a temporary .part file that is
 * renamed into place only after size and modification time are checked again, and Cleanup closes
 * handles and removes leftovers even after a cancel.
 */
using System.Buffers.Binary;

using System.Text;



namespace MRemoteWin.Core;



public sealed class SftpClient : IDisposable

{

    /// <summary>
    /// Server replies are read from _input; requests are written to _output.
    /// </summary>
    private Stream _input;

    private Stream _output;

    /// <summary>
    /// Dispose sets _cancelled before invoking this, so any request after it fails in Check.
    /// </summary>
    private Action _close;

    /// <summary>
    /// Held for the whole of each public operation, so requests and replies never interleave.
    /// Monitor locks are reentrant, which lets Upload call Metadata while holding it.
    /// </summary>
    private readonly object _operations;

    /// <summary>
    /// Last request id; Request increments it before use, so the first id is 1.
    /// </summary>
    private uint _sequence;

    /// <summary>
    /// _cancelled stays set after Dispose. _transferCancelled is a one-shot flag consumed by Check.
    /// _cleaning lets Cleanup's requests pass a pending transfer cancel.
    /// </summary>
    private volatile bool _cancelled, _transferCancelled, _cleaning;



    public SftpClient(Stream input, Stream output, Action close)

    {

        _input = input;

        _output = output;

        _close = close;

        _operations = new();

    }



    public bool SupportsOverwrite { get; private set; }



    public void Dispose()

    {

        _cancelled = true;

        _close();

    }



    /// <summary>
    /// Only sets a flag: the running transfer stops at its next Send, which goes through Check, and
    /// its finally block then cleans up.
    /// </summary>
    public void CancelTransfer() => _transferCancelled = true;



    private void Check()

    {

        // A disposed client always refuses to send; a cancelled transfer refuses its next request
        // that is not cleanup, once, so the client still works after it.
        if (_cancelled) throw new OperationCanceledException();
        if (_transferCancelled && !_cleaning)
        {
            _transferCancelled = false;
            throw new OperationCanceledException();
        }

    }



    /// <summary>
    /// A path is rejected when it is empty, holds a NUL, or its UTF-8 form exceeds 65536 bytes.
    /// </summary>
    public static void ValidatePath(string path)

    {

        if (path.Length is 0 || path.Contains('\0') || Encoding.UTF8.GetByteCount(path) > 65536)

            throw new SftpException(CoreStrings.SftpInvalidPath);

    }



    /// <summary>
    /// Joins one entry name onto a directory. The name must be a single component, not '.' or '..',
    /// with no '/' or NUL. Example: name 'a' with '/home' or '/home/' both give '/home/a'. The
    /// result is validated again because joining can push it past the length limit.
    /// </summary>
    public static string Child(string name, string directory)

    {

        if (name.Length is 0 || name is "." or ".." || name.Contains('/') || name.Contains('\0'))

            throw new SftpException(CoreStrings.SftpInvalidPath);

        ValidatePath(directory);

        string path = directory + (directory.EndsWith('/') ? "" : "/") + name;

        ValidatePath(path);

        return path;

    }



    /// <summary>
    /// Keeps a remote name as the local file name only if it passes these Windows name checks;
    /// otherwise it returns 'download'. Device names are checked on the part before the first dot,
    /// so 'com1.txt' gives stem 'COM1' and falls back, while 'com10' has a five-character stem and
    /// does not match.
    /// </summary>
    public static string SuggestedLocalName(string name)

    {

        string stem = name.Split('.')[0].ToUpperInvariant();

        bool reserved = stem is "CON" or "PRN" or "AUX" or "NUL"

            || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(stem[3]));

        return name.Length > 0 && Encoding.UTF8.GetByteCount(name) <= 255 && !name.EndsWith(' ') && !name.EndsWith('.') && !reserved

            && !name.Any(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c)) ? name : "download";

    }



    /// <summary>
    /// Check runs before anything is written, so a cancel or dispose stops a request before it
    /// reaches the server. The body is wrapped as one Bytes field of a fresh packet to form the
    /// length-prefixed frame that Receive reads in the other direction. Flush pushes the frame out
    /// before the reply is awaited.
    /// </summary>
    private void Send(SftpPacket packet)

    {

        Check();

        var payload = new SftpPacket();

        payload.Bytes(packet.Data);

        _output.Write(payload.Data);

        _output.Flush();

    }



    /// <summary>
    /// A frame is a 4-byte big-endian length followed by the body. A length of 0 or over 1 MiB is
    /// refused before the buffer is allocated.
    /// </summary>
    private SftpPacket Receive()

    {

        var header = new byte[4];

        _input.ReadExactly(header);

        uint length = BinaryPrimitives.ReadUInt32BigEndian(header);

        if (length is 0 or > 1048576) throw SftpPacket.Bad();

        var data = new byte[(int)length];

        _input.ReadExactly(data);

        return new(data);

    }



    /// <summary>
    /// Writes the type, a new id and the caller's fields, sends them and reads one reply, which
    /// must carry the same id. The reply is rebuilt without its id, so callers see the type byte
    /// followed directly by the payload. Example: a 10-byte reply (type, 4 id bytes, 5 payload
    /// bytes) becomes a 6-byte packet of the type and the 5 payload bytes.
    /// </summary>
    private SftpPacket Request(byte type, Action<SftpPacket> fill)

    {

        uint id = ++_sequence;

        var request = new SftpPacket();

        request.Byte(type);

        request.UInt(id);

        fill(request);

        Send(request);

        var response = Receive();

        byte responseType = response.Byte();

        if (response.UInt() != id) throw SftpPacket.Bad();

        byte[] data = response.Data;

        var rest = new byte[data.Length - 4];

        rest[0] = responseType;

        data.AsSpan(5).CopyTo(rest.AsSpan(1));

        return new(rest);

    }



    /// <summary>
    /// Reads a status reply (type 101) and throws, keeping the code on the SftpException, unless
    /// the code equals allowed. Callers pass EOF or NO_SUCH_FILE where that outcome ends a loop or
    /// means the path is absent.
    /// </summary>
    private static void Status(SftpPacket p, uint allowed = SftpPacket.SSH_FX_OK)

    {

        if (p.Byte() is not 101) throw SftpPacket.Bad();

        uint code = p.UInt();

        // SFTP v3 status has human-readable text and language strings; the text is intentionally ignored.

        p.String();

        p.String();

        if (code != allowed) throw new SftpException(string.Format(CoreStrings.SftpStatus, code), code);

    }



    /// <summary>
    /// A status reply in place of the expected type is re-read from its start, because this method
    /// has already consumed the type byte. An error status throws an SftpException with its code,
    /// and even an OK status counts as a malformed reply.
    /// </summary>
    private static SftpPacket Expect(byte type, SftpPacket p)

    {

        byte actual = p.Byte();

        if (actual is 101)

        {

            Status(new(p.Data), SftpPacket.SSH_FX_OK);

            throw SftpPacket.Bad();

        }

        if (actual != type) throw SftpPacket.Bad();

        return p;

    }



    /// <summary>
    /// Decodes an attribute block and fails on any flag bit outside the mask, because the code
    /// cannot skip fields it does not know. The 0x2 field is skipped as one 8-byte value, and of
    /// the 0x8 pair only the second value is kept as the modification time. Example: flags 0x5
    /// yield size and mode, leaving modified null.
    /// </summary>
    private static SftpEntry Attrs(SftpPacket p, string name = "")

    {

        uint flags = p.UInt();

        const uint supported = 0x8000000Fu;

        if ((flags & ~supported) != 0) throw SftpPacket.Bad();

        ulong? size = (flags & 0x1u) != 0 ? p.Long() : null;

        if ((flags & 0x2u) != 0) _ = p.Long();

        uint? mode = (flags & 0x4u) != 0 ? p.UInt() : null;

        uint? modified = null;

        if ((flags & 0x8u) != 0)

        {

            _ = p.UInt();

            modified = p.UInt();

        }

        if ((flags & 0x80000000u) != 0)

        {

            uint count = p.UInt();

            // Extension pairs are capped at 128 so a malformed count cannot keep the loop reading.
            if (count > 128) throw SftpPacket.Bad();

            for (int i = 0; i < count; i++)

            {

                _ = p.Bytes();

                _ = p.Bytes();

            }

        }

        return new(name, size, mode, modified);

    }



    public void Initialize()

    {

        lock (_operations)

        {

        var request = new SftpPacket();

        request.Byte(SftpPacket.SSH_FXP_INIT);

        request.UInt(3);

        Send(request);

        var reply = Receive();

        if (reply.Byte() is not SftpPacket.SSH_FXP_VERSION || reply.UInt() != 3) throw SftpPacket.Bad();

        int extensions = 0;

        while (reply.HasMore)

        {

            if (++extensions > 128) throw SftpPacket.Bad();

            string name = reply.String(), data = reply.String();

            if (name is "posix-rename@openssh.com" && data is "1") SupportsOverwrite = true;

        }

    }

    }



    /// <summary>
    /// Asks the server to resolve a path and requires exactly one name back; the long name and
    /// attributes are read and dropped. The result must be absolute, either starting with '/' or in
    /// drive form such as 'C:/'; anything else counts as a malformed reply.
    /// </summary>
    public string CanonicalPath(string path)

    {

        lock (_operations)

        {

        ValidatePath(path);

        var reply = Expect(SftpPacket.SSH_FXP_NAME, Request(SftpPacket.SSH_FXP_REALPATH, p => p.String(path)));

        if (reply.UInt() != 1) throw SftpPacket.Bad();

        string result = reply.String();

        reply.String();

        Attrs(reply);

        ValidatePath(result);

        if (!result.StartsWith('/') && (result.Length < 3 || !char.IsAsciiLetter(result[0]) || result[1..3] != ":/"))

            throw SftpPacket.Bad();

        return result;

    }

    }



    /// <summary>
    /// Opens the directory and reads batches until the server answers EOF. A reply stream is
    /// limited to 10000 batches, 1 to 100000 names per batch and 100000 in total, and 16 MiB of
    /// name bytes, with '.' and '..' counted. Every other name must pass Child, so one containing
    /// '/' or NUL throws. Duplicate names reject the whole listing; the result lists directories
    /// first, then orders by ordinal name.
    /// </summary>
    public List<SftpEntry> List(string path)

    {

        lock (_operations)

        {

        ValidatePath(path);

        byte[] handle = Expect(SftpPacket.SSH_FXP_HANDLE, Request(SftpPacket.SSH_FXP_OPENDIR, p => p.String(path))).Bytes();

        try

        {

            var result = new List<SftpEntry>();

            int responses = 0;

            long nameBytes = 0;

            while (true)

            {

                if (++responses > 10000) throw SftpPacket.Bad();

                var response = Request(SftpPacket.SSH_FXP_READDIR, p => p.Bytes(handle));

                if (response.Data[0] is 101)

                {

                    Status(response, SftpPacket.SSH_FX_EOF);

                    break;

                }

                var p = Expect(SftpPacket.SSH_FXP_NAME, response);

                uint count = p.UInt();

                if (count > 100000 || count <= 0 || (long)count + result.Count > 100000)

                    throw SftpPacket.Bad();

                for (int i = 0; i < count; i++)

                {

                    string name = p.String();

                    p.String();

                    var attrs = Attrs(p, name);

                    nameBytes += Encoding.UTF8.GetByteCount(name);

                    if (nameBytes > 16777216) throw SftpPacket.Bad();

                    if (name is "." or "..") continue;

                    Child(name, path);

                    result.Add(attrs);

                }

            }

            if (result.Select(e => e.Name).Distinct(StringComparer.Ordinal).Count() != result.Count)

                throw SftpPacket.Bad();

            return result.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();

        }

        finally

        {

            // The handle is closed even when listing throws, and Cleanup keeps a failure here from
            // replacing the original exception.
            Cleanup(() => CloseHandle(handle));

        }

    }

    }



    /// <summary>
    /// Returns null only for a NO_SUCH_FILE status; any other status throws, and any other reply
    /// must be ATTRS.
    /// </summary>
    public SftpEntry? Metadata(string path)

    {

        lock (_operations)

        {

        ValidatePath(path);

        var response = Request(7, p => p.String(path));

        if (response.Data[0] is 101)

        {

            Status(response, SftpPacket.SSH_FX_NO_SUCH_FILE);

            return null;

        }

        return Attrs(Expect(SftpPacket.SSH_FXP_ATTRS, response));

    }

    }



    /// <summary>
    /// Runs a best-effort cleanup request. _cleaning lets it pass a pending transfer cancel in
    /// Check. I/O, cancel and disposed errors are swallowed so they do not hide an exception
    /// already propagating. After Dispose the request still fails in Check and is dropped.
    /// </summary>
    private void Cleanup(Action action)

    {

        _cleaning = true;

        try

        {

            action();

        }

        catch (IOException)

        {

        }

        catch (OperationCanceledException)

        {

        }

        catch (ObjectDisposedException)

        {

        }

        finally

        {

            _cleaning = false;

        }

    }



    private void CloseHandle(byte[] handle)

    {

        Status(Request(SftpPacket.SSH_FXP_CLOSE, p => p.Bytes(handle)));

    }



    private void Remove(string path)

    {

        Status(Request(SftpPacket.SSH_FXP_REMOVE, p => p.String(path)));

    }



    /// <summary>
    /// Writes to a temporary '.mrm-&lt;guid&gt;.part' file in the target's directory, then renames
    /// it over the target, so the remote file is either untouched or complete. An existing non-file
    /// is refused, an existing file needs overwrite, and overwrite needs the extension found by
    /// Initialize.
    /// </summary>
    public void Upload(string local, string remote, bool overwrite, Action<ulong, ulong> progress)

    {

        lock (_operations)

        {

        ValidatePath(remote);

        var existing = Metadata(remote);

        if (existing is not null && !existing.IsFile) throw new SftpException(CoreStrings.SftpNotFile);

        if (existing is not null && !overwrite) throw new SftpException(CoreStrings.SftpExists, SftpPacket.SSH_FX_FILE_ALREADY_EXISTS);

        if (overwrite && !SupportsOverwrite) throw new SftpException(CoreStrings.SftpOverwriteUnsupported);

        using var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);

        DateTime modified = File.GetLastWriteTimeUtc(local);

        ulong size = (ulong)stream.Length;

        int slash = remote.LastIndexOf('/');

        // With no '/' in remote, slash is -1 and the temp name has no directory part.
        string temp = remote[..(slash + 1)] + ".mrm-" + Guid.NewGuid().ToString("N") + ".part";

        byte[] handle = Expect(SftpPacket.SSH_FXP_HANDLE, Request(SftpPacket.SSH_FXP_OPEN, p =>

        {

            p.String(temp);

            p.UInt(0x2A);

            // Keep the existing file's mode bits; a new file is readable and writable by its owner only.

            p.UInt(0x4);

            // Only the low nine permission bits are sent: an existing mode of 0o100644 gives
            // 0o644, and a missing file gives 0o600.
            p.UInt(((existing?.Permissions ?? 0b110_000_000) & 0b111_111_111));

        })).Bytes();

        bool tempKept = true, done = false;

        try

        {

            ulong offset = 0;

            byte[] buffer = new byte[32768];

            progress(0, size);

            while (stream.Read(buffer) is int count and > 0)

            {

                // The size taken when the file was opened is a ceiling. A chunk that would pass it
                // means the local file grew, so the upload stops.
                if (offset > size || (ulong)count > size - offset) throw new SftpException(CoreStrings.SftpChanged);

                Status(Request(SftpPacket.SSH_FXP_WRITE, p =>

                {

                    p.Bytes(handle);

                    p.Long(offset);

                    p.Bytes(buffer.AsSpan(0, count).ToArray());

                }));

                offset += (ulong)count;

                progress(offset, size);

            }

            // After the loop, the byte count, the stream length and the last write time must all
            // match the values taken at the start.
            if (offset != size || modified != File.GetLastWriteTimeUtc(local) || stream.Length != (long)size)

                throw new SftpException(CoreStrings.SftpChanged);

            CloseHandle(handle);

            // Cleared right after a successful close so the finally block does not close the
            // handle twice. If the close throws, the flag stays set and Cleanup tries again.
            tempKept = false;

            // Overwriting uses the posix-rename extension, which replaces the target; otherwise a
            // plain RENAME is sent.
            Status(Request(overwrite ? SftpPacket.SSH_FXP_EXTENDED : SftpPacket.SSH_FXP_RENAME, p =>

            {

                if (overwrite) p.String("posix-rename@openssh.com");

                p.String(temp);

                p.String(remote);

            }));

            done = true;

        }

        finally

        {

            // If the rename or any earlier step throws, done stays false and the temp file is
            // removed.
            if (tempKept) Cleanup(() => CloseHandle(handle));

            if (!done) Cleanup(() => Remove(temp));

        }

    }

    }



    /// <summary>
    /// Reads the remote file into a local temporary file beside local, then moves it into place, so
    /// local is replaced only by a complete copy. FSTAT takes the remote size and modification time
    /// before and after the read; any change, or data past the first size, aborts.
    /// </summary>
    public void Download(string remote, string local, bool overwrite, Action<ulong, ulong> progress)

    {

        lock (_operations)

        {

        ValidatePath(remote);

        if (Directory.Exists(local)) throw new SftpException(CoreStrings.SftpNotFile);

        if (File.Exists(local) && !overwrite) throw new SftpException(CoreStrings.SftpExists, SftpPacket.SSH_FX_FILE_ALREADY_EXISTS);

        byte[] handle = Expect(SftpPacket.SSH_FXP_HANDLE, Request(SftpPacket.SSH_FXP_OPEN, p =>

        {

            p.String(remote);

            p.UInt(0x1);

            p.UInt(0);

        })).Bytes();

        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(local))!, ".mrm-" + Guid.NewGuid().ToString("N") + ".part");

        bool created = false;

        try

        {

            var initial = Attrs(Expect(SftpPacket.SSH_FXP_ATTRS, Request(SftpPacket.SSH_FXP_FSTAT, p => p.Bytes(handle))));

            if (!initial.IsFile || initial.Size is not ulong size) throw new SftpException(CoreStrings.SftpNotFile);

            // CreateNew fails if the temp name exists. created is set only after the open
            // succeeds, so the finally block deletes only a file this call made.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))

            {

            created = true;

            // On other systems the partial file is limited to owner read and write.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            ulong offset = 0;

            progress(0, size);

            SftpPacket lastRead;

            while (true)

            {

                lastRead = Request(SftpPacket.SSH_FXP_READ, p =>

                {

                    p.Bytes(handle);

                    p.Long(offset);

                    p.UInt(32768);

                });

                if (lastRead.Data[0] is 101)

                {

                    Status(lastRead, SftpPacket.SSH_FX_EOF);

                    break;

                }

                byte[] data = Expect(SftpPacket.SSH_FXP_DATA, lastRead).Bytes();

                int count = data.Length;

                // Each chunk must hold 1 to 32768 bytes and stay within the size reported at the
                // start. Example: a size of 40000 takes a 32768-byte chunk, then a 7232-byte
                // chunk, before EOF.
                if (count is > 32768 or <= 0 || offset > size || (ulong)data.Length > size - offset)

                    throw new SftpException(CoreStrings.SftpChanged);

                output.Write(data);

                offset += (ulong)data.Length;

                progress(offset, size);

            }

            var final = Attrs(Expect(SftpPacket.SSH_FXP_ATTRS, Request(SftpPacket.SSH_FXP_FSTAT, p => p.Bytes(handle))));

            if (offset != size || final.Size != initial.Size || final.Modified != initial.Modified)

                throw new SftpException(CoreStrings.SftpChanged);

            // A cancel that arrived during the last read is honoured here, before the file is
            // flushed and moved into place.
            Check();

            // Flush(true) asks the OS to write the data to disk before the move.
            output.Flush(true);

            }

            // Runs after the using block, so the temp file is closed when moved.
            File.Move(temp, local, overwrite);

        }

        finally

        {

            Cleanup(() => CloseHandle(handle));

            // After a successful move the temp path no longer exists, so only an aborted download
            // deletes here.
            if (created && File.Exists(temp)) File.Delete(temp);

        }

    }

    }

}
