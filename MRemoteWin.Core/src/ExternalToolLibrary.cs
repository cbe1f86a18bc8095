/*
 * Loads a JSON list of external tools from one file, keeps it in memory, and writes changes back
 * only if the file is unchanged since it was last read or written. The constructor parses and
 * validates the file and remembers its exact bytes. Save and Delete build a candidate list and
 * hand it to Commit. Commit validates and serializes the list, then, inside
 * SharedFileWrite.WithLock, compares the file on disk with the remembered bytes before backing it
 * up and writing. The list and the remembered bytes are replaced only after the write returns, so
 * a failed commit leaves the library as it was.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MRemoteWin.Core;

public sealed class ExternalToolLibrary
{
    private readonly string _path;
    private readonly VersionedBackups? _backups;
    private readonly Action<string, byte[]> _write;
    /// <summary>
    /// Exact bytes last read or written; null means no file existed, and Commit then requires the
    /// file still to be absent.
    /// </summary>
    private byte[]? _loaded;
    private List<ExternalTool> _tools = [];
    /// <summary>
    /// Each tool is copied along with its argument array, so callers cannot alter the stored
    /// arrays.
    /// </summary>
    public IReadOnlyList<ExternalTool> Tools => _tools.Select(t => t with { Arguments = t.Arguments.ToArray() }).ToArray();
    public ExternalToolLibrary(string path, VersionedBackups? backups = null, Action<string, byte[]>? write = null)
    {
        _path = path;
        _backups = backups;
        _write = write ?? AtomicFile.Write;
        // A missing file leaves an empty list and a null _loaded.
        if (!File.Exists(path)) return;
        var data = File.ReadAllBytes(path);
        // The 512 KiB cap is checked before parsing and is applied again to the bytes Commit
        // writes.
        if (data.Length > 512 * 1024) throw new FormatException(CoreStrings.ExternalToolInvalid);
        using var document = JsonDocument.Parse(data);
        var root = document.RootElement;
        if (root.GetProperty("format").GetString() != "mRemoteFG.ExternalTools" || root.GetProperty("version").GetInt32() != 1)
            throw new FormatException(CoreStrings.ExternalToolInvalid);
        // GetProperty, GetGuid and GetString throw on missing or wrongly typed members, so one
        // malformed entry rejects the whole file.
        var tools = root.GetProperty("tools").EnumerateArray().Select(e => new ExternalTool(e.GetProperty("id").GetGuid(), e.GetProperty("name").GetString()!, e.GetProperty("executable").GetString()!, e.GetProperty("arguments").EnumerateArray().Select(a => a.GetString()!).ToArray())).ToList();
        Validate(tools);
        _loaded = data;
        _tools = tools;
    }
    private static void Validate(List<ExternalTool> tools)
    {
        // Allows at most 100 tools, with unique ids and names; names are compared with ordinal
        // equality, so "Tool" and "tool" may both exist.
        if (tools.Count > 100 || tools.Select(t => t.Id).Distinct().Count() != tools.Count || tools.Select(t => t.Name).Distinct().Count() != tools.Count)
            throw new FormatException(CoreStrings.ExternalToolInvalid);
        foreach (var tool in tools) ExternalTools.Validate(tool);
    }
    public void Save(ExternalTool tool)
    {
        var candidate = _tools.ToList();
        var index = candidate.FindIndex(t => t.Id == tool.Id);
        // A new id is appended, and a known id is replaced in place, which keeps the list order.
        if (index < 0) candidate.Add(tool with { Arguments = tool.Arguments.ToArray() });
        else candidate[index] = tool with { Arguments = tool.Arguments.ToArray() };
        Commit(candidate);
    }
    public void Delete(Guid id)
    {
        // An id that is not present is reported as a concurrent change.
        if (!_tools.Any(t => t.Id == id)) throw new IOException(CoreStrings.ExternalToolsChanged);
        Commit(_tools.Where(t => t.Id != id).ToList());
    }
    private void Commit(List<ExternalTool> candidate)
    {
        Validate(candidate);
        var json = new JsonArray(candidate.Select(t => (JsonNode?)new JsonObject { ["id"] = ConnectionJson.IdString(t.Id), ["name"] = t.Name, ["executable"] = t.Executable, ["arguments"] = new JsonArray(t.Arguments.Select(a => JsonValue.Create(a)).ToArray()) }).ToArray());
        var data = Encoding.UTF8.GetBytes(SwiftJson.Pretty(new JsonObject { ["format"] = "mRemoteFG.ExternalTools", ["version"] = 1, ["tools"] = json }));
        if (data.Length > 512 * 1024) throw new FormatException(CoreStrings.ExternalToolInvalid);
        SharedFileWrite.WithLock(_path, () =>
        {
            var current = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
            // Throws if the file has appeared, vanished or differs by any byte from _loaded, so
            // another writer's changes are not overwritten.
            if (current is null != _loaded is null || (current is not null && !current.SequenceEqual(_loaded!))) throw new IOException(CoreStrings.ExternalToolsChanged);
            // The backup is taken before the write.
            _backups?.Capture(_path);
            _write(_path, data);
            _loaded = data;
            _tools = candidate;
            return 0;
        });
    }
}
