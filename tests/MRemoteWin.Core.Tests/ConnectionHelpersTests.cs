/*
 * Covers several small connection helpers: quick-connect line parsing and the list of remembered
 * lines, a TCP reachability probe against a loopback listener, building web URLs from connection
 * items, the external-tool library with its on-disk conflict check and argument expansion, and
 * connection validation. Each test builds its inputs in memory or in its own TestFolder, so the
 * tests share no state.
 */
using System.Net;
using System.Net.Sockets;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class ConnectionHelpersTests
{
    [Fact]
    public void QuickConnectParsesAddressesAndRemembersLines()
    {
        // The line has spaces around it, a domain before a backslash, a user before '@' and a
        // bracketed IPv6 host with a port. The result has the spaces and brackets removed and each
        // part split out.
        var item = QuickConnect.Connection(@" CORP\ann@[::1]:2222 ", ConnectionProtocol.Ssh)!;
        Assert.Equal(("::1", 2222, "ann", "CORP"), (item.Host, item.Port, item.Username, item.Domain));
        var plain = QuickConnect.Connection("desk", ConnectionProtocol.Rdp)!;
        // With no port in the text, the port comes from the protocol (3389 for RDP), and the
        // username is empty rather than null.
        Assert.Equal(("desk", 3389, ""), (plain.Host, plain.Port, plain.Username));
        // Two '@' signs do not make the line invalid, and the port after the host is still read as
        // 5901.
        Assert.Equal(5901, QuickConnect.Connection("a@b@vnc:5901", ConnectionProtocol.Vnc)!.Port);
        // Port zero, an unclosed bracket and text with an inner space each give null rather than
        // an exception.
        Assert.Null(QuickConnect.Connection("host:0", ConnectionProtocol.Ssh));
        Assert.Null(QuickConnect.Connection("[::1", ConnectionProtocol.Ssh));
        Assert.Null(QuickConnect.Connection("two words", ConnectionProtocol.Ssh));
        // ExtApp is not among the protocols offered for quick connect.
        Assert.DoesNotContain(ConnectionProtocol.ExtApp, QuickConnect.Protocols);
        // Remember puts the new line first, drops its older duplicate and cuts the list to the
        // limit. Adding "b" to [a, b, c] with limit 2 gives [b, a].
        Assert.Equal(["b", "a"], QuickConnect.Remember("b", ["a", "b", "c"], limit: 2));
    }

    [Fact]
    public async Task TcpProbeOnLoopback()
    {
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint, so
        // runs never clash on a fixed port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The host is given with spaces around it, and the probe still succeeds.
        var open = await TcpProbe.RunAsync(" 127.0.0.1 ", port);
        Assert.True(open.Succeeded);
        // Only the text before the first '(' of the formatted message is compared, so the rest of
        // the summary is left unchecked.
        Assert.StartsWith(string.Format(CoreStrings.TcpReachable, $"127.0.0.1:{port}", "127.0.0.1", "").Split('(')[0], TcpProbe.Summary(open));
        listener.Stop();

        // After Stop nothing listens on the same port, and the probe reports Refused.
        var closed = await TcpProbe.RunAsync("127.0.0.1", port);
        Assert.Equal(TcpProbeFailure.Refused, closed.Failure);
        Assert.Contains(CoreStrings.TcpRefused, TcpProbe.Summary(closed));
        // A host starting with '-' is reported as InvalidTarget.
        var invalid = await TcpProbe.RunAsync("-oops", 22);
        Assert.Equal(TcpProbeFailure.InvalidTarget, invalid.Failure);
    }

    /// <summary>
    /// Each row gives protocol, host text, item port and the expected URL. A scheme written in the
    /// host gives way to the item's protocol, an IPv6 literal gets brackets, and a port written in
    /// the host gives way to the item's Port. That port is dropped when it is the default (443 for
    /// HTTPS, 80 for HTTP). A host with a user part, or a protocol other than HTTP or HTTPS, gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData(ConnectionProtocol.Https, "intranet.example/app?x=1", 443, "https://intranet.example/app?x=1")]
    [InlineData(ConnectionProtocol.Http, "HTTPS://fe80::1", 8080, "http://[fe80::1]:8080/")]
    [InlineData(ConnectionProtocol.Http, "[fe80::1]:9000/x", 80, "http://[fe80::1]/x")]
    [InlineData(ConnectionProtocol.Http, "user@intranet", 80, null)]
    [InlineData(ConnectionProtocol.Ssh, "intranet", 22, null)]
    public void WebAddressOfAConnection(ConnectionProtocol proto, string host, int port, string? expected)
    {
        var item = new ConnectionItem("web", proto) { Host = host, Port = port };
        Assert.Equal(expected, WebAddress.For(item)?.ToString());
    }

    [Fact]
    public void ExternalToolsAreKeptExpandedAndPrepared()
    {
        using var folder = new TestFolder();
        var path = folder.File("external-tools.json");
        // Only this first library keeps versioned backups; the later instances are built from the
        // path alone.
        var library = new ExternalToolLibrary(path, new VersionedBackups(folder.File("backups")));
        var tool = new ExternalTool(Guid.NewGuid(), "Ping", "/usr/bin/ping", ["-c", "1", "{host}", "{{literal}}"]);
        library.Save(tool);
        // A fresh instance reading the same path sees the saved tool, so Save writes through to
        // the file.
        Assert.Equal("Ping", Assert.Single(new ExternalToolLibrary(path).Tools).Name);

        // Someone else's change since the load is not overwritten.
        var other = new ExternalToolLibrary(path);
        // Here, other was loaded before this delete, so its view is stale. Its Save throws
        // IOException, and the file keeps the deletion.
        library.Delete(tool.Id);
        Assert.Throws<IOException>(() => other.Save(tool with { Name = "Pong" }));
        Assert.Empty(new ExternalToolLibrary(path).Tools);

        var item = new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web.example", Port = 2222 };
        // Prepare expands placeholders in each argument: {host} becomes the item's Host, and a
        // doubled brace pair becomes single braces around plain text.
        var launch = ExternalTools.Prepare(tool, item, "ann");
        Assert.Equal(["-c", "1", "web.example", "{literal}"], launch.Arguments);
        // Preview lists the executable and the expanded arguments as quoted strings in brackets.
        Assert.Equal("""["/usr/bin/ping", "-c", "1", "web.example", "{literal}"]""", launch.Preview);
        // Prepare throws FormatException for a {pass} placeholder, for a username or connection
        // name beginning with '-', for a .cmd executable, and for an executable given by bare name
        // instead of a full path.
        Assert.Throws<FormatException>(() => ExternalTools.Prepare(tool with { Arguments = ["{pass}"] }, item, "ann"));
        Assert.Throws<FormatException>(() => ExternalTools.Prepare(tool, item, "-oEvil"));
        Assert.Throws<FormatException>(() => ExternalTools.Prepare(tool with { Arguments = ["{name}"] }, new ConnectionItem("-oEvil", ConnectionProtocol.Ssh) { Host = "web.example" }, "ann"));
        Assert.Throws<FormatException>(() => ExternalTools.Prepare(tool with { Executable = @"C:\tools\run.cmd" }, item, "ann"));
        Assert.Throws<FormatException>(() => ExternalTools.Prepare(tool with { Executable = "ping" }, item, "ann"));
        // The prepared start info has no environment variable whose name begins with MRM_, in any
        // letter case.
        Assert.DoesNotContain(launch.StartInfo().Environment.Keys, k => k.StartsWith("MRM_", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void ValidationNamesTheFirstProblem()
    {
        // Error returns the message of the first failing rule, or null when all rules pass. Port
        // 0, a color depth of 12 and 10081 idle minutes each fail.
        Assert.Equal(CoreStrings.InvalidPort, ConnectionValidation.Error(new ConnectionItem("a") { Port = 0 }));
        Assert.Equal(CoreStrings.InvalidColorDepth, ConnectionValidation.Error(new ConnectionItem("a") { Rdp = new RdpSettings { ColorDepth = 12 } }));
        Assert.Equal(CoreStrings.InvalidIdleMinutes, ConnectionValidation.Error(new ConnectionItem("a") { Rdp = new RdpSettings { IdleMinutes = 10081 } }));
        // An ExtApp item is not held to the port check, and a VNC item with default settings
        // passes.
        Assert.Null(ConnectionValidation.Error(new ConnectionItem("a", ConnectionProtocol.ExtApp) { Port = 0 }));
        Assert.Null(ConnectionValidation.Error(new ConnectionItem("a", ConnectionProtocol.Vnc)));
    }
}
