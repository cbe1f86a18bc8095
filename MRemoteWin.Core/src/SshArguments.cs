namespace MRemoteWin.Core;

/// <summary>
/// Scans SSH extra argument text for options that can run programs, redirect traffic or read files
/// from a network share.
/// </summary>
public static class SshArguments
{
    // Switches that take no argument are allowed in any combination together;
    // anything not on either list may execute a program or redirect traffic
    // without appearing in the visible connection string.
    internal const string SafeSwitches = "46aCfGknNqsTtVvxy";
    /// <summary>
    /// These take an argument and are always reported, whatever that argument is.
    /// </summary>
    internal const string RiskyFlags = "EFIRSOw";
    /// <summary>
    /// Each of these consumes either the rest of its token or the next token, and that text is
    /// never read as more flags.
    /// </summary>
    internal const string FlagsWithArgument = "BbcDEeFIiJLlmOoPpQRSWw";

    /// <summary>
    /// Options that run or redirect: they hide in otherwise-normal text.
    /// </summary>
    public static List<string> RiskyOptions(string text) => FlaggedOptions(text, includeRouting: false);

    /// <summary>
    /// Options plink cannot pass at all. A password can't be supplied on its
    /// command line there, and the argument being dropped would be easy to miss.
    /// </summary>
    public static bool RequiresManualPassword(string text) => FlaggedOptions(text, includeRouting: true).Count > 0;

    /// <summary>
    /// Each name is reported once, in the order it was first found.
    /// </summary>
    private static List<string> FlaggedOptions(string text, bool includeRouting)
    {
        var found = new List<string>();
        void add(string name) { if (!found.Contains(name)) found.Add(name); }

        var tokens = Split(text);
        int i = 0;
        while (i < tokens.Count)
        {
            var token = tokens[i++];
            if (token == "--") continue;
            // A bare word or a lone "-" is reported as it stands, since any positional text is
            // unexpected here.
            if (!token.StartsWith('-') || token.Length == 1) { add(token); continue; }

            // OpenSSH can join flags the way getopt accepts them: "-vx" is "-v -x".
            var flags = token[1..];
            for (int j = 0; j < flags.Length; j++)
            {
                char flag = flags[j];
                string argument;
                if (FlagsWithArgument.Contains(flag))
                {
                    // The argument is whatever follows in this same token, or the next one.
                    argument = flags[(j + 1)..];
                    // If the argument is missing at the end of the text, it stays empty.
                    if (argument.Length == 0 && i < tokens.Count) argument = tokens[i++];
                }
                else if (!SafeSwitches.Contains(flag))
                {
                    // An unknown switch is reported and the scan goes on to the next joined flag.
                    add($"-{flag}");
                    continue;
                }
                else continue;

                // With includeRouting set, -J is flagged too, because plink cannot pass it.
                if (RiskyFlags.Contains(flag) || (includeRouting && flag == 'J')) add($"-{flag}");

                // -i is the one flag that naming a network share makes dangerous:
                // OpenSSH reads the key from there on every connection.
                if (flag == 'i' && IsNetworkPath(argument)) add("-i");

                // -o can set anything, so the value decides.
                if (flag != 'o') break;
                // Only the option name is compared, case-insensitively. "IdentityFile=\\\\srv\\k"
                // and "identityfile \\\\srv\\k" both give the key "identityfile".
                var name = OptionName(argument);
                var key = name.ToLowerInvariant();
                // Any name off the list is reported in its original spelling.
                if (!SafeKeys.Contains(key) || (includeRouting && key == "proxyjump")) { add(name); break; }
                if (PathKeys.Contains(key) && IsNetworkPath(OptionValue(argument))) add(name);
                // A flag that takes an argument ends this token, because the rest of the token was
                // its argument.
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// Forward slashes are normalised first, so "//srv/share" counts as a UNC path just like
    /// "\\\\srv\\share".
    /// </summary>
    internal static bool IsNetworkPath(string value) =>
        value.Trim().Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal);

    internal static string OptionValue(string option)
    {
        var text = option.Replace("\"", "");
        var name = OptionName(option);
        // The value is whatever follows the first occurrence of the name, minus separators. "Port
        // = 22" gives "22".
        return text[(text.IndexOf(name, StringComparison.Ordinal) + name.Length)..]
            .TrimStart(' ', '\t', '=').Trim();
    }

    internal static string OptionName(string option)
    {
        var text = option.Replace("\"", "");
        int start = 0;
        while (start < text.Length && (char.IsWhiteSpace(text[start]) || text[start] == '=')) start++;
        int end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '=') end++;
        return text[start..end];
    }

    // OpenSSH's option names. "port" sits on the list although plink ignores
    // it, so a port option is never shown as a hidden-style one.
    internal static readonly HashSet<string> SafeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "addkeystoagent", "addressfamily", "batchmode", "bindaddress", "bindinterface",
        "canonicaldomains", "canonicalizefallbacklocal", "canonicalizehostname",
        "canonicalizemaxdots", "casignaturealgorithms", "certificatefile",
        "challengeresponseauthentication", "checkhostip", "ciphers", "compression",
        "connectionattempts", "connecttimeout", "dynamicforward", "escapechar",
        "exitonforwardfailure", "fingerprinthash", "gssapiauthentication",
        "hashknownhosts", "hostbasedacceptedalgorithms", "hostbasedauthentication",
        "hostkeyalgorithms", "identitiesonly", "identityfile", "ipqos",
        "kbdinteractiveauthentication", "kbdinteractivedevices", "kexalgorithms",
        "localforward", "loglevel", "logverbose", "macs", "numberofpasswordprompts",
        "obscurekeystroketiming", "passwordauthentication", "port", "preferredauthentications",
        "proxyjump", "pubkeyacceptedalgorithms", "pubkeyacceptedkeytypes",
        "pubkeyauthentication", "rekeylimit", "requesttty", "requiredrsasize",
        "serveralivecountmax", "serveraliveinterval", "setenv", "stricthostkeychecking",
        "tcpkeepalive", "updatehostkeys", "usekeychain", "user", "verifyhostkeydns",
        "visualhostkey",
    };

    // Options whose value is a path. OpenSSH opens these at connect time rather
    // than just naming a setting, so pointing one at a network share lets
    // whoever hosts that share volunteer a key of their own.
    internal static readonly HashSet<string> PathKeys = new(StringComparer.OrdinalIgnoreCase)
    { "identityfile", "certificatefile" };

    /// <summary>
    /// Quotes group text and are dropped; no backslash escapes are recognised. An empty pair ""
    /// still produces an empty token, and an unclosed quote runs to the end of the text.
    /// </summary>
    public static List<string> Split(string text)
    {
        var tokens = new List<string>();
        var current = new System.Text.StringBuilder();
        char? quote = null;
        bool started = false;
        foreach (var c in text)
        {
            if (quote is { } q)
            {
                if (c == q) quote = null;
                else current.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                started = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (started)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    started = false;
                }
            }
            else
            {
                current.Append(c);
                started = true;
            }
        }
        if (started) tokens.Add(current.ToString());
        return [.. tokens.Select(ExpandHome)];
    }

    // A "~/..." path handed to plink lands under its cwd unexpanded and fails
    // every connection. OpenSSH expands these itself; plink takes argv whole.
    private static string ExpandHome(string token) =>
        token.StartsWith("~/") || token.StartsWith(@"~\")
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), token[2..])
            : token;
}
