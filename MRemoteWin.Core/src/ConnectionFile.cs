using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MRemoteWin.Core;

/// <summary>On-disk framing of a saved connection file.</summary>
public enum ConnectionFileFormat { LegacyArray, Document }
/// <summary>
/// NotAConnectionFile is ordinal 0, the value default(ConnectionFileErrorKind) yields.
/// </summary>
public enum ConnectionFileErrorKind { NotAConnectionFile, NewerVersion, Unreadable }

/// <summary>
/// Reads and writes whole connection files: a bare item array (LegacyArray) or a document that
/// names its format and version and holds the item array.
/// </summary>
public static class ConnectionFile
{
    public const string FormatName = "mRemoteFG.Connections";

    /// <summary>The newest document version this build reads and the one it writes.</summary>
    public const int Version = 1;

    public static (List<ConnectionItem> Items, ConnectionFileFormat Format) Read(string path)
    {
        var (items, format, _) = ReadSnapshot(path);
        return (items, format);
    }

    /// <summary>The fingerprint is that of the very bytes the items were decoded from.</summary>
    public static (List<ConnectionItem> Items, ConnectionFileFormat Format, ConnectionFileFingerprint Fingerprint) ReadSnapshot(string path)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw ConnectionFileException.Unreadable(ex.Message);
        }
        var (items, format) = Decode(bytes);
        return (items, format, ConnectionFileFingerprint.From(bytes));
    }

    public static (List<ConnectionItem> Items, ConnectionFileFormat Format) Decode(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
                return (ReadItems(root), ConnectionFileFormat.LegacyArray);
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var name) || name.ValueKind != JsonValueKind.String
                || name.GetString() != FormatName)
                throw ConnectionFileException.NotAConnectionFile();
            if (!root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var number) || number < 1)
                throw ConnectionFileException.Unreadable(CoreStrings.NotAConnectionFile);
            if (number > Version)
                throw ConnectionFileException.NewerVersion();
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                throw ConnectionFileException.Unreadable(CoreStrings.NotAConnectionFile);
            return (ReadItems(items), ConnectionFileFormat.Document);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw ConnectionFileException.Unreadable(ex.Message);
        }
    }

    private static List<ConnectionItem> ReadItems(JsonElement array) =>
        array.EnumerateArray().Select(ConnectionJson.ReadItem).ToList();

    public static byte[] Encode(IEnumerable<ConnectionItem> items, ConnectionFileFormat format)
    {
        var array = new JsonArray(items.Select(item => (JsonNode?)ConnectionJson.WriteItem(item)).ToArray());
        JsonNode root = format == ConnectionFileFormat.Document
            ? new JsonObject { ["format"] = FormatName, ["version"] = Version, ["items"] = array }
            : array;
        return Encoding.UTF8.GetBytes(SwiftJson.Pretty(root));
    }

    /// <summary>
    /// Writes under the shared lock. With an expectation, the file must still be that revision (a
    /// null fingerprint: still missing), or the Changed exception is thrown and nothing is written.
    /// The bytes written are captured in the backups first. Returns their fingerprint.
    /// </summary>
    public static ConnectionFileFingerprint Write(IEnumerable<ConnectionItem> items, ConnectionFileFormat format,
        string path, VersionedBackups backups, FileRevisionExpectation? expectation = null)
    {
        var bytes = Encode(items, format);
        return SharedFileWrite.WithLock(path, () =>
        {
            if (expectation is not null)
            {
                var current = ConnectionFileFingerprint.Of(path);
                // A file that exists but cannot be read now is someone else's write in progress.
                if (current is null && File.Exists(path))
                    throw new SharedFileWriteException(SharedFileWriteErrorKind.Busy);
                if (current != expectation.Fingerprint)
                    throw new SharedFileWriteException(SharedFileWriteErrorKind.Changed);
            }
            backups.CaptureContents(path, bytes);
            AtomicFile.Write(path, bytes);
            return ConnectionFileFingerprint.From(bytes);
        });
    }
}
