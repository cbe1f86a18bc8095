using System.Text.RegularExpressions;

namespace MRemoteWin.Core;

// Per-save snapshots, one bucket per target path. Retention deletes immediately
// after each successful capture and only when more than the limit exist, and
// never deletes the file being captured -- see specs/connection-files.md.
public sealed record BackupVersion(
    string Id,
    DateTimeOffset Created,
    long Size);

public sealed partial class VersionedBackups
{
    private string directory;
    private int limit;

    public VersionedBackups(string directory, int limit = 20)
    {
        this.directory = directory;
        this.limit = limit;
    }

    // Fixed-width UTC stamp plus a uuid plus the written content's own digest.
    [GeneratedRegex(@"^(\d{8}T\d{9}Z)_([a-f0-9]{32})_([a-f0-9]{64})\.bak$")]
    private static partial Regex NamePattern();

    private string Bucket(string target)
    {
        string full = Path.GetFullPath(target);
        // Windows paths are case-insensitive, so C:\A.xml and c:\a.xml must map to one bucket.
        if (OperatingSystem.IsWindows()) full = full.ToUpperInvariant();
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(full))).ToLowerInvariant();
        return Path.Combine(directory, hash);
    }

    public IReadOnlyList<BackupVersion> List(string target)
    {
        string bucket = Bucket(target);
        // A bucket that has never been captured is an empty history, not an error.
        if (!Directory.Exists(bucket)) return Array.Empty<BackupVersion>();
        // Files whose names do not fit the pattern or whose stamp does not parse are ignored,
        // neither listed nor pruned.
        return Directory.EnumerateFiles(bucket, "*.bak")
            .Select(path => new { path, match = NamePattern().Match(Path.GetFileName(path)) })
            .Where(x => x.match.Success
                && DateTimeOffset.TryParseExact(x.match.Groups[1].Value, "yyyyMMdd'T'HHmmssfff'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out _))
            .Select(x => new BackupVersion(Path.GetFileName(x.path),
                DateTimeOffset.ParseExact(x.match.Groups[1].Value, "yyyyMMdd'T'HHmmssfff'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal),
                new FileInfo(x.path).Length))
            // Descending by save time, then descending by name so ties list
            // in a deterministic order.
            .OrderByDescending(x => x.Created).ThenByDescending(x => x.Id, StringComparer.Ordinal)
            .ToList();
    }

    // Reparse/symlinked .bak files are not followed. Content must hash to the
    // recorded id, or the file counts as damaged rather than silently wrong.
    public byte[] Read(string target, string id)
    {
        // Rejecting ids that do not match the pattern also stops path separators or ".." from
        // reaching Path.Combine.
        var match = NamePattern().Match(id);
        if (!match.Success) throw new IOException(CoreStrings.BackupDamaged);
        string path = Path.Combine(Bucket(target), id);
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException(CoreStrings.BackupDamaged);
        byte[] bytes = File.ReadAllBytes(path);
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        // Group 3 is the digest recorded in the name.
        if (hash != match.Groups[3].Value)
            throw new IOException(CoreStrings.BackupDamaged);
        return bytes;
    }

    // A no-op save of the same content must keep returning the original version
    // rather than flooding the bucket. Returns null when there is no current file.
    public BackupVersion? Capture(string target) =>
        !File.Exists(target) ? null : CaptureContents(target, File.ReadAllBytes(target));

    // Captures the exact bytes about to be written, rather than racily re-reading
    // the file afterwards, so a save's new-on-disk content is what a
    // restore brings back rather than whatever happens to be there by then.
    public BackupVersion CaptureContents(string target, byte[] bytes)
    {
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

        BackupVersion? newest = List(target).FirstOrDefault();
        // A matching digest in the name alone is not enough; the bytes are compared too, and an
        // unreadable or damaged newest falls through to a fresh capture.
        if (newest is not null && newest.Id.EndsWith("_" + hash + ".bak", StringComparison.Ordinal))
        {
            try
            {
                if (Read(target, newest.Id).AsSpan().SequenceEqual(bytes))
                    return newest;
            }
            catch (IOException) { }
        }

        string bucket = Bucket(target);
        Directory.CreateDirectory(bucket);
        // The bucket is restricted to the owning user because it holds connection file contents.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(bucket, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        DateTimeOffset created = DateTimeOffset.UtcNow;
        // Keeps stamps strictly increasing: a clock that repeats or steps back still yields newest
        // + 1 ms, e.g. newest 12:00:00.500 and now 12:00:00.400 gives 12:00:00.501.
        if (newest is not null && created <= newest.Created.AddMilliseconds(1))
            created = newest.Created.AddMilliseconds(1);
        string stamp = created.ToString("yyyyMMdd'T'HHmmssfff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // The guid keeps two captures with the same stamp and content from colliding on one name.
        string id = $"{stamp}_{Guid.NewGuid():N}_{hash}.bak";
        string path = Path.Combine(bucket, id);
        AtomicFile.Write(path, bytes);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);

        // Runs only after a successful write. Skip is never below 1, so the newest version, the
        // one just written, always survives even when limit is zero or negative.
        foreach (var old in List(target).Skip(Math.Max(1, limit)))
            File.Delete(Path.Combine(bucket, old.Id));
        return new BackupVersion(id, created, bytes.LongLength);
    }
}
