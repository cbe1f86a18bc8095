/*
 * Turns a stored external tool and a connection into a process launch. Prepare validates the tool,
 * rejects folders, unsafe values and batch files, expands each argument's placeholders and checks
 * the expanded sizes. ExternalToolLaunch then renders a quoted preview and builds a
 * ProcessStartInfo that passes the arguments as a list and drops some environment variables.
 * Validate is also used by ExternalToolLibrary when loading and committing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace MRemoteWin.Core;

public sealed record ExternalToolLaunch(string Executable, string[] Arguments)
{
    /// <summary>
    /// For executable C:\t.exe and argument a"b, Preview gives ["C:\\t.exe", "a\"b"].
    /// </summary>
    public string Preview => "[" + string.Join(", ", (new[] { Executable }).Concat(Arguments).Select(Quote)) + "]";
    private static string Quote(string text)
    {
        var b = new StringBuilder("\"");
        foreach (var r in text.EnumerateRunes())
        {
            // The double quote and the backslash are escaped so the quoted text stays unambiguous.
            if (r.Value == '"') b.Append("\\\"");
            else if (r.Value == '\\') b.Append("\\\\");
            else if (ExternalTools.Hidden(r)) b.Append(CultureInfo.InvariantCulture, $"\\u{r.Value:X4}");
            else b.Append(r.ToString());
        }
        return b.Append('"').ToString();
    }
    public ProcessStartInfo StartInfo()
    {
        // With UseShellExecute false, the executable runs directly and ArgumentList items are
        // passed without shell parsing.
        var startInfo = new ProcessStartInfo(Executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Executable) };
        foreach (var argument in Arguments) startInfo.ArgumentList.Add(argument);
        // The keys are copied first because removing entries while enumerating the environment
        // would fail.
        foreach (var key in startInfo.Environment.Keys.ToArray())
            if (key.StartsWith("MRM_", StringComparison.OrdinalIgnoreCase)
                || key.Equals("SSH_ASKPASS", StringComparison.OrdinalIgnoreCase)
                || key.Equals("SSH_ASKPASS_REQUIRE", StringComparison.OrdinalIgnoreCase))
                startInfo.Environment.Remove(key);
        return startInfo;
    }
}

public static class ExternalTools
{
    /// <summary>
    /// These are the only placeholder names; Validate expands with all of them empty to check an
    /// argument's syntax.
    /// </summary>
    private static readonly string[] Keys = ["host", "port", "username", "name", "protocol"];
    private static FormatException Invalid() => new(CoreStrings.ExternalToolRejected);
    /// <summary>
    /// Turns {{ into {, }} into } and {key} into its value. An unknown key, an unclosed { or a lone
    /// } throws. Values are inserted as they are and not expanded again. For example, "{{x}}
    /// {host}" with host=a gives "{x} a".
    /// </summary>
    public static string Expand(string text, IReadOnlyDictionary<string, string> values)
    {
        var result = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '{')
            {
                if (i + 1 < text.Length && text[i + 1] == '{') { result.Append('{'); i++; continue; }
                // The key is everything up to the next }, so "{a{b}" looks up "a{b" and fails.
                var close = text.IndexOf('}', i + 1);
                if (close < 0 || !values.TryGetValue(text[(i + 1)..close], out var value)) throw new FormatException(CoreStrings.ExternalToolPlaceholder);
                result.Append(value); i = close;
            }
            else if (text[i] == '}')
            {
                if (i + 1 >= text.Length || text[i + 1] != '}') throw new FormatException(CoreStrings.ExternalToolPlaceholder);
                result.Append('}'); i++;
            }
            else result.Append(text[i]);
        }
        return result.ToString();
    }
    internal static bool Hidden(Rune r) => Rune.IsControl(r) || Rune.GetUnicodeCategory(r) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format;
    private static bool Controls(string text) => text.EnumerateRunes().Any(Hidden);
    /// <summary>
    /// Rejects values that start with '-' or contain hidden runes.
    /// </summary>
    public static bool SafeValue(string value) => !value.StartsWith('-') && !Controls(value);
    public static void Validate(ExternalTool tool)
    {
        var executable = tool.Executable;
        // Accepts "/x" or a drive path such as "C:\x" or "C:/x"; "C:\" alone fails the length
        // test.
        var absolute = executable.StartsWith('/') || executable.Length > 3 && executable[1] == ':' && executable[2] is '/' or '\\';
        // Counts text elements, so a combined emoji counts as one; names must be 1 to 80 long and
        // have no surrounding whitespace.
        var length = new StringInfo(tool.Name).LengthInTextElements;
        if (length is < 1 or > 80 || tool.Name != tool.Name.Trim() || Controls(tool.Name)
            || !absolute || Encoding.UTF8.GetByteCount(executable) > 4_096 || Controls(executable)
            || tool.Arguments.Length > 64 || tool.Arguments.Any(a => a.Contains('\0') || Encoding.UTF8.GetByteCount(a) > 4_096)
            || tool.Arguments.Sum(a => Encoding.UTF8.GetByteCount(a)) > 32_768)
            throw Invalid();
        foreach (var argument in tool.Arguments) Expand(argument, Keys.ToDictionary(k => k, _ => ""));
    }
    public static ExternalToolLaunch Prepare(ExternalTool tool, ConnectionItem item, string username)
    {
        Validate(tool);
        if (item.IsFolder) throw Invalid();
        if (!SafeValue(item.Host) || !SafeValue(username) || !SafeValue(item.Name)) throw new FormatException(CoreStrings.ExternalToolUnsafeValue);
        // The extension check ignores case, so ".CMD" is rejected too.
        if (Path.GetExtension(tool.Executable).ToLowerInvariant() is ".bat" or ".cmd") throw new FormatException(CoreStrings.ExternalToolBatch);
        var values = new Dictionary<string, string> { ["host"] = item.Host, ["port"] = item.Port.ToString(CultureInfo.InvariantCulture), ["username"] = username, ["name"] = item.Name, ["protocol"] = ConnectionProtocols.Wire(item.Proto) };
        var arguments = tool.Arguments.Select(a => Expand(a, values)).ToArray();
        // Limits are rechecked after expansion: each argument may be up to 8,192 bytes instead of
        // 4,096, and the arguments plus the executable together up to 32,768.
        if (arguments.Any(a => a.Contains('\0') || Encoding.UTF8.GetByteCount(a) > 8_192) || arguments.Sum(a => Encoding.UTF8.GetByteCount(a)) + Encoding.UTF8.GetByteCount(tool.Executable) > 32_768)
            throw Invalid();
        return new ExternalToolLaunch(tool.Executable, arguments);
    }
}
