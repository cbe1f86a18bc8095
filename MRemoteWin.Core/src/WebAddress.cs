namespace MRemoteWin.Core;

/// <summary>
/// The URL a connection's Host and Port denote, for a web view.
/// </summary>
public static class WebAddress
{
    /// <summary>
    /// The item's target as a URL, or absent when there is nothing to show: another kind of
    /// connection, or a host that is not a usable authority (empty, carrying whitespace or a
    /// backslash, or carrying a userinfo that must not end up in the address bar or the page's history).
    /// </summary>
    public static Uri? For(ConnectionItem item)
    {
        if (item.Proto is not (ConnectionProtocol.Http or ConnectionProtocol.Https))
            return null;
        // One leading scheme is stripped, in either case, so that a host typed as a full URL still
        // works; the connection's own protocol always decides the scheme.
        string host = item.Host.Trim();
        foreach (string prefix in new[] { "http://", "https://" })
        {
            if (host.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                host = host[prefix.Length..];
        }
        // '@' is rejected before the path is split off, so it is refused even when it appears only
        // in the path.
        if (host.Length == 0 || host.Any(c => char.IsWhiteSpace(c) || c is '@' or '\\'))
            return null;
        string path = "";
        int cut = host.IndexOfAny(['/', '?', '#']);
        if (cut >= 0)
        {
            path = host[cut..];
            host = host[..cut];
        }
        if (host.StartsWith('['))
        {
            int close = host.IndexOf(']');
            if (close < 0)
                return null;
            host = host[1..close];
        }
        else if (host.Count(c => c == ':') == 1)
            host = host[..host.IndexOf(':')];
        if (host.Length == 0 || host.Contains('[') || host.Contains(']'))
            return null;
        // An IPv6 literal must be put back in brackets before it goes into a URL.
        if (host.Contains(':'))
            host = "[" + host + "]";
        string scheme = item.Proto == ConnectionProtocol.Https ? "https" : "http";
        string port = item.Port == ConnectionProtocols.DefaultPort(item.Proto) ? "" : $":{item.Port}";
        if (path.StartsWith('?') || path.StartsWith('#'))
            path = "/" + path;
        if (path.Length == 0)
            path = "/";
        return Uri.TryCreate($"{scheme}://{host}{port}{path}", UriKind.Absolute, out var uri)
               && uri.Host.Length > 0
            ? uri
            : null;
    }
}
