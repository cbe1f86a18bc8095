/*
 * Builds the ssh command line that runs the sftp subsystem for a saved SSH connection, or returns
 * null when the connection's settings cannot be used for it. Compatible scans the extra arguments.
 * Arguments adds options that turn off TTY, multiplexing, forwarding and local commands ahead of
 * the connection's own ssh arguments.
 */
namespace MRemoteWin.Core;



public static class SftpLaunch

{

    /// <summary>
    /// Rejects risky options, '--' and any listed flag. A flag that takes an argument ends its
    /// cluster; when it is last, the next token is skipped as its value, and the check fails if no
    /// token is left.
    /// </summary>
    public static bool Compatible(string extra)

    {

        if (SshArguments.RiskyOptions(extra).Count > 0) return false;

        var tokens = SshArguments.Split(extra);

        int position = 0;

        while (position < tokens.Count)

        {

            string token = tokens[position++];

            if (token is "--") return false;

            string flags = token[1..];

            for (int index = 0; index < flags.Length; index++)

            {

                char flag = flags[index];

                if ("fNnWtOGQVs".Contains(flag)) return false;

                if (SshArguments.FlagsWithArgument.Contains(flag))

                {

                    if (index != flags.Length - 1) break;

                    if (position >= tokens.Count) return false;

                    position++;

                    break;

                }

            }

        }

        return true;

    }



    public static List<string>? Arguments(ConnectionItem connection, string username)

    {

        if (connection.Proto != ConnectionProtocol.Ssh || connection.IsFolder || ConnectionValidation.Error(connection) is not null ||

            !SshLaunch.IsSafeToken(username) || !Compatible(connection.Ssh.ExtraArguments)) return null;

        var ssh = SshLaunch.Create(connection, username, "NUL", false);

        if (ssh is null) return null;

        // These options come before the connection's own arguments; ssh keeps the first value it
        // gets for an option, so these take precedence.
        var result = new List<string> { "-T", "-s", "-o", "RequestTTY=no", "-o", "ControlMaster=no", "-o", "ControlPath=none", "-o", "ForkAfterAuthentication=no",

            "-o", "RemoteCommand=none", "-o", "PermitLocalCommand=no", "-o", "ClearAllForwardings=yes", "-o", "ForwardX11=no",

            "-o", "ForwardX11Trusted=no", "-o", "GSSAPIDelegateCredentials=no", "-o", "ForwardAgent=no" };

        result.AddRange(ssh.Arguments);

        result.Add("sftp");

        return result;

    }

}
