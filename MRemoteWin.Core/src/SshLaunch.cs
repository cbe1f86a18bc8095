using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MRemoteWin.Core;

/// <summary>A launch plan existing means every token in it may be handed to a process.</summary>
public sealed class SshLaunch
{
    public IReadOnlyList<string> Arguments { get; }

    private SshLaunch(List<string> arguments) => Arguments = arguments;

    /// <returns>Null when a token could be read as more than one argument.</returns>
    public static SshLaunch? Create(ConnectionItem connection, string username, string logFile, bool verbose)
    {
        var host = connection.Host;
        // A leading dash or a separator in the host or user name could be read as an
        // option or split into several arguments.
        if (!IsSafeToken(host) || username.Length > 0 && !IsSafeToken(username)) return null;

        var transport = SshOptions.LaunchArguments(connection.Ssh);
        // Null from the transport options rejects the whole launch, not just those options.
        if (transport == null) return null;

        // Our own diagnostics and defaults lead.
        var arguments = new List<string>
        {
            "-E", logFile,
            // The disconnect reason is the one line the window is opened to see.
            "-o", "LogLevel=VERBOSE",
            // A first connection needs no helper, and a changed key still fails closed.
            "-o", "StrictHostKeyChecking=accept-new",
            "-p", connection.Port.ToString(CultureInfo.InvariantCulture),
        };

        if (verbose) arguments.Add("-v");

        arguments.AddRange(transport);
        // User extras come after our defaults, so they cannot override LogLevel,
        // StrictHostKeyChecking or the port.
        arguments.AddRange(SshArguments.Split(connection.Ssh.ExtraArguments));

        // Last, because OpenSSH takes the first value it is given for an option.
        arguments.AddRange(new[] { "-o", "ConnectTimeout=15", "-o", "ServerAliveInterval=30" });
        if (username.Length > 0) arguments.AddRange(new[] { "-l", username });
        // "--" ends option parsing, so the host is always read as the destination.
        arguments.AddRange(new[] { "--", host });
        return new SshLaunch(arguments);
    }

    /// <remarks>Whitespace, control and format characters could split or hide an argument.</remarks>
    public static bool IsSafeToken(string value) => value.Length > 0
        && !value.StartsWith('-')
        && !value.EnumerateRunes().Any(rune => Rune.IsWhiteSpace(rune)
            || Rune.GetUnicodeCategory(rune) is UnicodeCategory.Control or UnicodeCategory.Format);

    /// <summary>Exactly what the Windows C runtime splits <c>ssh.exe</c> arguments by, so the log names the argv that ran.</summary>
    public static string Quote(string argument)
    {
        // Empty strings must be quoted as "" or they vanish from the argv.
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;

        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Doubling guards a backslash run the caller adds before our closing quote,
            // so that quote is never read as literal.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote stays a real quote: a\ becomes
        // "a\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <remarks>
    /// Every token is quoted the same way, so the log names the argv ssh was given.
    /// </remarks>
    public static string CommandLine(string executable, IEnumerable<string> arguments)
        => string.Join(' ', arguments.Select(Quote).Prepend(Quote(executable)));

    /// <summary>Built on top of the inherited environment rather than instead of it, so PATH and the profile still resolve.</summary>
    public static Dictionary<string, string> BuildEnvironment(IReadOnlyDictionary<string, string> inherited, string askPassExe, string pipeName)
    {
        // Names are environment names, so they compare ordinal-insensitively the way the
        // Windows environment block the child receives does.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in inherited)
        {
            // Inherited MRM_ and SSH_ASKPASS* values are dropped so a parent's settings cannot
            // redirect the helper or pipe.
            if (name.StartsWith("MRM_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("SSH_ASKPASS", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            env[name] = value;
        }

        // `dumb` would make every cursor motion and clearing sequence invisible in the tail.
        env["TERM"] = "xterm-256color";

        // A helper path with non-ASCII characters may not reach ssh intact, so such a helper is
        // named bare and found through its folder put first on PATH, with the current directory
        // left out of the executable search.
        var directory = askPassExe.LastIndexOfAny(['\\', '/']);
        // A bare name with no separator, or one at index 0, is passed unchanged.
        if (directory > 0)
        {
            if (askPassExe.Any(c => c > 127))
            {
                var installDir = askPassExe[..directory];
                env.TryGetValue("PATH", out var path);
                env["PATH"] = string.IsNullOrEmpty(path) ? installDir : installDir + ";" + path;
                env["NoDefaultCurrentDirectoryInExePath"] = "1";
                askPassExe = askPassExe[(directory + 1)..];
            }
        }

        env["SSH_ASKPASS"] = askPassExe;
        // "force" makes ssh use the helper even though a console is attached.
        env["SSH_ASKPASS_REQUIRE"] = "force";
        env["MRM_ASKPASS_PIPE"] = pipeName;
        return env;
    }

    /// <remarks>
    /// Double-NUL terminated, which is what <c>CreateProcessW</c> expects, so the same block can be
    /// fed to a native API and compared in tests without rebuilding it.
    /// </remarks>
    public static string EnvironmentBlock(IReadOnlyDictionary<string, string> env) =>
        string.Concat(env.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => $"{p.Key}={p.Value}\0")) + "\0";
}
