/*
 * Renders a JsonNode tree as text: Pretty starts Write at indent level 0, Write dispatches on the
 * node's type and recurses, and WriteContainer lays out objects and arrays by calling back into
 * Write for each element one level deeper. Strings are escaped by WriteString, and the finished
 * text has no trailing newline.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace MRemoteWin.Core;

/// <summary>Swift JSONSerialization pretty-printed styling: two-space indent, " : " between
/// key and value, sorted keys, escaped slashes.</summary>
public static class SwiftJson
{
    /// <summary>Pretty-prints a node in that style.</summary>
    public static string Pretty(JsonNode? node)
    {
        var sb = new StringBuilder();
        Write(sb, node, 0);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, JsonNode? node, int level)
    {
        switch (node)
        {
            case null:
                sb.Append("null");
                break;

            case JsonObject obj:
                // Ordinal comparison sorts by UTF-16 code unit, so uppercase comes before
                // lowercase: "Z" precedes "a", and "highDPI" precedes "host" because 'i' comes
                // before 'o'.
                var keys = obj.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
                WriteContainer(sb, '{', '}', keys.Count, level,
                    (i, inner) =>
                    {
                        WriteString(sb, keys[i]);
                        sb.Append(" : ");
                        // A key mapped to a null node prints as null through the first case.
                        Write(sb, obj[keys[i]], inner);
                    });
                break;

            case JsonArray arr:
                WriteContainer(sb, '[', ']', arr.Count, level,
                    (i, inner) => Write(sb, arr[i], inner));
                break;

            case JsonValue value:
                switch (value.GetValueKind())
                {
                    case System.Text.Json.JsonValueKind.String:
                        WriteString(sb, value.GetValue<string>());
                        break;
                    case System.Text.Json.JsonValueKind.True:
                        sb.Append("true");
                        break;
                    case System.Text.Json.JsonValueKind.False:
                        sb.Append("false");
                        break;
                    case System.Text.Json.JsonValueKind.Number:
                        // Numbers keep the text System.Text.Json produces for them instead of
                        // being reformatted.
                        sb.Append(value.ToJsonString());
                        break;
                    default:
                        sb.Append("null");
                        break;
                }
                break;
        }
    }

    private static void WriteContainer(
        StringBuilder sb, char open, char close, int count, int level, Action<int, int> item)
    {
        sb.Append(open).Append('\n');
        // An empty container still gets a blank line: an empty array at level 1 prints "[", an
        // empty line, then two spaces and "]".
        if (count == 0)
        {
            sb.Append('\n');
        }
        for (var i = 0; i < count; i++)
        {
            // Elements sit two spaces deeper than their container, so a top-level object's keys
            // get two spaces and the keys of a nested object get four.
            sb.Append(' ', (level + 1) * 2);
            item(i, level + 1);
            if (i < count - 1)
            {
                sb.Append(',');
            }
            sb.Append('\n');
        }
        // The closing bracket gets no newline, so the parent can append a comma right after it.
        sb.Append(' ', level * 2).Append(close);
    }

    private static void WriteString(StringBuilder sb, string text)
    {
        sb.Append('"');
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '/': sb.Append("\\/"); break;   // JSONSerialization escapes slashes
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (ch < ' ')
                    {
                        sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }
        sb.Append('"');
    }
}
