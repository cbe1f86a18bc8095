/*
 * Tests how SSH and SFTP launch arguments are built from a connection's settings, and how the ssh
 * environment and Windows command line are assembled. Ssh builds a connection on port 2200 from
 * given SshSettings. AllOptions turns on every transport option at once. ContainsRun checks that a
 * run of values appears next to each other, in order, in an argument list. A null plan or argument
 * list is how the launch code refuses a value that ssh could read as an option or split into
 * several arguments.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class SshLaunchTests
{
    private static ConnectionItem Ssh(SshSettings settings, string host = "server.example") =>
        new("server", ConnectionProtocol.Ssh) { Host = host, Port = 2200, Ssh = settings };

    private static readonly SshSettings AllOptions = new()
    {
        IdentityFile = @"C:\Users\Ann Lee\.ssh\id_ed25519",
        UseAgent = false,
        IdentitiesOnly = true,
        JumpHost = "bastion.example",
        JumpUser = "hop",
        JumpPort = 2222,
    };

    /// <summary>
    /// Tries every start position where the run still fits: with 5 arguments and a run of 2, starts
    /// 0 to 3 are compared. The failure message prints both lists so the missing run is visible.
    /// </summary>
    private static void ContainsRun(IReadOnlyList<string> arguments, params string[] run)
    {
        var found = Enumerable.Range(0, arguments.Count - run.Length + 1)
            .Any(i => arguments.Skip(i).Take(run.Length).SequenceEqual(run));
        Assert.True(found, $"[{string.Join(' ', run)}] not in [{string.Join(' ', arguments)}]");
    }

    [Fact]
    public void LaunchPlanCarriesTheTransportOptions()
    {
        var plan = SshLaunch.Create(Ssh(AllOptions), "ann", "ssh.log", verbose: false);

        Assert.NotNull(plan);
        // Option and value must be adjacent, because ssh reads the word after -i, -o, -J or -p as
        // that option's value.
        ContainsRun(plan.Arguments, "-i", AllOptions.IdentityFile);
        ContainsRun(plan.Arguments, "-o", "IdentityAgent=none");
        ContainsRun(plan.Arguments, "-o", "IdentitiesOnly=yes");
        // The jump user, host and port are joined into one user@host:port value.
        ContainsRun(plan.Arguments, "-J", "hop@bastion.example:2222");
        ContainsRun(plan.Arguments, "-p", "2200");
        // The user comes as -l and its value, then "--" ends option parsing, so the host is always
        // the final argument and is not read as an option.
        Assert.Equal(["-l", "ann", "--", "server.example"], plan.Arguments.TakeLast(4));

        var sftp = SftpLaunch.Arguments(Ssh(AllOptions), "ann");
        Assert.NotNull(sftp);
        ContainsRun(sftp, "-J", "hop@bastion.example:2222");
        // The SFTP arguments reuse the same jump options but open with -T -s and end with the sftp
        // subsystem name instead of a host login.
        Assert.Equal(["-T", "-s"], sftp.Take(2));
        Assert.Equal("sftp", sftp[^1]);

        // With default settings and an empty user name the options are simply left out, so the
        // plan is not null here.
        var plain = SshLaunch.Create(Ssh(new SshSettings()), "", "ssh.log", verbose: false)!;
        Assert.DoesNotContain("-J", plain.Arguments);
        Assert.DoesNotContain("-i", plain.Arguments);
        Assert.DoesNotContain("-l", plain.Arguments);
    }

    /// <summary>
    /// Each case holds a space, a leading dash or a comma in the jump host or jump user. Any of
    /// these could make ssh read the value as more than one argument, as an option, or as a list of
    /// jump hosts.
    /// </summary>
    [Theory]
    [InlineData("bastion two", "")]
    [InlineData("-oProxyCommand=evil", "")]
    [InlineData("a,b", "")]
    [InlineData("bastion", "hop user")]
    [InlineData("bastion", "-x")]
    public void SplittableJumpValuesGiveNoPlan(string jumpHost, string jumpUser)
    {
        var item = Ssh(new SshSettings { JumpHost = jumpHost, JumpUser = jumpUser });

        Assert.Null(SshLaunch.Create(item, "ann", "ssh.log", verbose: false));
        Assert.Null(SftpLaunch.Arguments(item, "ann"));
        // Validation reports the same error that makes both launch builders return null, so the UI
        // can flag the item before a launch is tried.
        Assert.Equal(CoreStrings.InvalidSshOptions, ConnectionValidation.Error(item));
    }

    [Fact]
    public void BadHostsAndJumpPortsAreRefused()
    {
        // A host with a space and a user name starting with a dash are refused in the same way as
        // jump values.
        Assert.Null(SshLaunch.Create(Ssh(new SshSettings(), host: "two hosts"), "ann", "ssh.log", verbose: false));
        Assert.Null(SshLaunch.Create(Ssh(new SshSettings()), "-oUser=x", "ssh.log", verbose: false));
        // Port 0 is out of range for a jump host, so validation reports InvalidJumpPort and no
        // plan is made.
        var badPort = Ssh(new SshSettings { JumpHost = "bastion", JumpPort = 0 });
        Assert.Equal(CoreStrings.InvalidJumpPort, ConnectionValidation.Error(badPort));
        Assert.Null(SshLaunch.Create(badPort, "ann", "ssh.log", verbose: false));
        // Without a jump host its port is not looked at.
        Assert.Null(ConnectionValidation.Error(Ssh(new SshSettings { JumpPort = 0 })));
        // A line break in the identity file path also makes the option builder return null.
        Assert.Null(SshOptions.LaunchArguments(new SshSettings { IdentityFile = "key\nfile" }));
    }

    [Fact]
    public void EnvironmentPointsSshAtTheHelper()
    {
        // The inherited map already holds ask-pass values of its own, and its HOME key is spelled
        // in mixed case.
        var inherited = new Dictionary<string, string> { ["PATH"] = @"C:\Windows", ["MRM_ASKPASS_PIPE"] = "forged", ["SSH_ASKPASS"] = "evil.exe", ["Home"] = "h" };

        // The inherited ask-pass values are replaced by the given helper path and pipe name.
        // SSH_ASKPASS_REQUIRE is set to force, so ssh uses the helper even without a display.
        var env = SshLaunch.BuildEnvironment(inherited, @"C:\Program Files\App\mrm-askpass.exe", "mrm-ap-1");
        Assert.Equal(@"C:\Program Files\App\mrm-askpass.exe", env["SSH_ASKPASS"]);
        // HOME is read from the inherited "Home" entry, and TERM is set to xterm-256color.
        Assert.Equal(("force", "mrm-ap-1", "xterm-256color", "h"), (env["SSH_ASKPASS_REQUIRE"], env["MRM_ASKPASS_PIPE"], env["TERM"], env["HOME"]));
        Assert.Equal(@"C:\Windows", env["PATH"]);

        // A helper path ssh may not pass intact is named bare and found through PATH.
        var unicode = SshLaunch.BuildEnvironment(inherited, @"C:\Kullanıcı\mrm-askpass.exe", "p");
        Assert.Equal("mrm-askpass.exe", unicode["SSH_ASKPASS"]);
        // The helper's folder is put in front of the inherited PATH, with a semicolon between
        // them.
        Assert.Equal(@"C:\Kullanıcı;C:\Windows", unicode["PATH"]);

        // Entries are sorted by name, each ends in a NUL, and one more NUL closes the block, the
        // layout a Windows environment block needs.
        var block = SshLaunch.EnvironmentBlock(new Dictionary<string, string> { ["b"] = "2", ["A"] = "1" });
        Assert.Equal("A=1\0b=2\0\0", block);
        // An empty argument becomes "", one with a space is quoted, and an embedded quote is
        // escaped as \" inside quotes.
        Assert.Equal("ssh.exe \"\" \"a b\" \"q\\\"\"", SshLaunch.CommandLine("ssh.exe", ["", "a b", "q\""]));
    }
}
