using System.Globalization;

namespace MRemoteWin.Core;

/// <summary>
/// Builds an ad-hoc connection from one line of text, and remembers the
/// lines typed before.
/// </summary>
public static class QuickConnect
{
    public static IReadOnlyList<ConnectionProtocol> Protocols { get; } =
    [
        .. ConnectionProtocols.All.Where(p => ConnectionProtocols.IsSupported(p) && p != ConnectionProtocol.ExtApp),
    ];

    /// <summary>Null when <paramref name="text"/> isn't a usable address.</summary>
    public static ConnectionItem? Connection(string text, ConnectionProtocol proto)
    {
        var entry = text.Trim(' ', '\t');
        var address = entry;
        var credential = "";

        // The last '@' splits credential from address, so a username may itself contain '@'.
        var at = entry.LastIndexOf('@');
        if (at >= 0)
        {
            credential = entry[..at];
            address = entry[(at + 1)..];
        }

        // address is host, or host:port, or [ipv6], or [ipv6]:port
        var host = address;
        var port = ConnectionProtocols.DefaultPort(proto);
        if (address.StartsWith('['))
        {
            var end = address.IndexOf(']');
            if (end < 0)
                return null;
            host = address[1..end];
            var rest = address[(end + 1)..];
            // Anything after the closing bracket must be ":port"; "[::1]x" or "[::1]:" is
            // rejected.
            if (rest.Length > 0 && !(rest.StartsWith(':') && TryPort(rest[1..], out port)))
                return null;
        }
        else if (address.Count(c => c == ':') == 1)
        {
            var colon = address.IndexOf(':');
            host = address[..colon];
            if (!TryPort(address[(colon + 1)..], out port))
                return null;
        }

        // TryPort allows no sign or spaces, so port 0 or above 65535 is the only range left to
        // reject.
        if (host.Length == 0 || host.Any(char.IsWhiteSpace) || port is < 1 or > 65535)
            return null;

        var item = new ConnectionItem(entry, proto) { Host = host, Port = port };
        var slash = credential.IndexOf('\\');
        if (slash >= 0)
        {
            item.Domain = credential[..slash];
            item.Username = credential[(slash + 1)..];
        }
        else
        {
            item.Username = credential;
        }

        return item;
    }

    private static bool TryPort(string text, out int port) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port);

    /// <summary>
    /// <paramref name="history"/> with <paramref name="entry"/> moved to the
    /// front, original order kept, at most <paramref name="limit"/> entries.
    /// </summary>
    public static List<string> Remember(string entry, IEnumerable<string> history, int limit = 10)
    {
        List<string> result = [];
        // Duplicates of entry are dropped before Take, so "b" with history [a,b,c] and limit 2
        // gives [b,a].
        result.AddRange(new[] { entry }.Concat(history.Where(h => h != entry)).Take(limit));
        return result;
    }
}
