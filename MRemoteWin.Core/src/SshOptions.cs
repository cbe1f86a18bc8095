using System.Globalization;

namespace MRemoteWin.Core;

/// <summary>The ssh transport options of <see cref="SshSettings"/>: checks and command-line form.</summary>
public static class SshOptions
{
    /// <summary>
    /// With a jump host the first password prompt is the jump host's, so the stored password is
    /// never offered there.
    /// </summary>
    public static bool AllowsAutomaticPassword(SshSettings settings) => settings.JumpHost.Length == 0;

    /// <summary>Why the options cannot run, or null when they can.</summary>
    public static string? ValidationError(SshSettings settings)
    {
        if (settings.JumpHost.Length > 0 && settings.JumpPort is < 1 or > 65535)
            return CoreStrings.InvalidJumpPort;
        return LaunchArguments(settings) is null ? CoreStrings.InvalidSshOptions : null;
    }

    /// <returns>Null when a value could be read as more than one argument, or the jump port is out of range.</returns>
    public static List<string>? LaunchArguments(SshSettings settings)
    {
        var arguments = new List<string>();
        if (settings.IdentityFile.Length > 0)
        {
            // A path may hold spaces, since it is one argument, but no control or format characters.
            if (settings.IdentityFile.Any(c => char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format))
                return null;
            arguments.AddRange(["-i", settings.IdentityFile]);
        }
        if (!settings.UseAgent)
            arguments.AddRange(["-o", "IdentityAgent=none"]);
        if (settings.IdentitiesOnly)
            arguments.AddRange(["-o", "IdentitiesOnly=yes"]);
        if (settings.JumpHost.Length > 0)
        {
            // '@', ':' and ',' would change which host, user or port the jump means.
            if (!SshLaunch.IsSafeToken(settings.JumpHost) || settings.JumpHost.IndexOfAny(['@', ',']) >= 0
                || settings.JumpUser.Length > 0 && (!SshLaunch.IsSafeToken(settings.JumpUser) || settings.JumpUser.IndexOfAny(['@', ':', ',']) >= 0)
                || settings.JumpPort is < 1 or > 65535)
                return null;
            var user = settings.JumpUser.Length > 0 ? settings.JumpUser + "@" : "";
            var host = settings.JumpHost.Contains(':') && !settings.JumpHost.StartsWith('[') ? $"[{settings.JumpHost}]" : settings.JumpHost;
            arguments.AddRange(["-J", $"{user}{host}:{settings.JumpPort.ToString(CultureInfo.InvariantCulture)}"]);
        }
        return arguments;
    }
}
