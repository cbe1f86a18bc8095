/*
 * Loads and saves a flat JSON map of approval entries, written atomically and pretty-printed,
 * where any unreadable file loads as empty.
 */
using System.Text;
using System.Text.Json;

namespace MRemoteWin.Core;

public static class TrustFile
{
    public static Dictionary<string, string> Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so it also yields an
            // empty map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // With no approvals, every risky connection prompts again instead of failing to load.
            return [];
        }
    }

    public static void Save(string path, IReadOnlyDictionary<string, string> approved)
        => AtomicFile.Write(path, Encoding.UTF8.GetBytes(
            SwiftJson.Pretty(JsonSerializer.SerializeToNode(approved))));
}
