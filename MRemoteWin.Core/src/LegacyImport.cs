using System.Text.Json;
using System.Text.Json.Nodes;

namespace MRemoteWin.Core;

public static class LegacyImport
{
    private const string DoneMarker = ".legacy-import-done";

    /// <summary>Without these the import has not happened: their copy failing ends it, to be tried again.</summary>
    private static readonly string[] RequiredFiles = ["connections.json", "passwords.vault"];

    /// <summary>
    /// Copies the legacy data folder under <paramref name="appData"/> with all its subfolders into
    /// this program's folder, once: paths inside the copied JSON files are moved to the new folder,
    /// so every moved path names a copied file; a file already in the new folder is kept, and the
    /// marker left at the end stops later runs.
    /// </summary>
    /// <returns>True when the import ran now.</returns>
    public static bool Run(string appData)
    {
        var oldDir = Path.Combine(appData, AppInfo.LegacyName);
        var newDir = Path.Combine(appData, AppInfo.Name);
        var marker = Path.Combine(newDir, DoneMarker);
        if (File.Exists(marker) || !Directory.Exists(oldDir))
            return false;
        Directory.CreateDirectory(newDir);
        foreach (var file in Directory.EnumerateFiles(oldDir, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetRelativePath(oldDir, file);
            var target = Path.Combine(newDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target)
                || !TryCopy(file, target, optional: !RequiredFiles.Contains(name, StringComparer.OrdinalIgnoreCase)))
                continue;
            if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                AtomicFile.Write(target, System.Text.Encoding.UTF8.GetBytes(MovePaths(File.ReadAllText(target), oldDir, newDir)));
        }
        File.WriteAllText(marker, "");
        return true;
    }

    /// <summary>
    /// An IOException is swallowed only for optional files, which then report false; for required
    /// files it propagates.
    /// </summary>
    private static bool TryCopy(string file, string target, bool optional)
    {
        try
        {
            File.Copy(file, target);
            return true;
        }
        catch (IOException) when (optional)
        {
            return false;
        }
    }

    private static string MovePaths(string json, string oldDir, string newDir)
    {
        // Both prefixes end in exactly one separator, so "C:\Old" does not match "C:\Older\x" and
        // the suffix joins cleanly.
        var oldPrefix = Path.TrimEndingDirectorySeparator(oldDir) + Path.DirectorySeparatorChar;
        var newPrefix = Path.TrimEndingDirectorySeparator(newDir) + Path.DirectorySeparatorChar;

        // Rebuilds the tree rather than mutating it, since a node already attached to a parent
        // cannot be added to a new one; untouched leaves are deep-cloned for the same reason.
        JsonNode? Map(JsonNode? node) => node switch
        {
            JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, Map(p.Value)))),
            JsonArray arr => new JsonArray(arr.Select(n => Map(n)).ToArray()),
            JsonValue val when val.TryGetValue<string>(out var s)
                && s.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)
                => JsonValue.Create(newPrefix + s[oldPrefix.Length..])!,
            _ => node?.DeepClone(),
        };

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Text that is not JSON is handed back unchanged rather than failing the import.
            return json;
        }

        // A literal JSON null parses to a null node, so the original text is returned.
        return Map(parsed)?.ToJsonString() ?? json;
    }
}
