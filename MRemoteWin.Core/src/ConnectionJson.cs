/*
 * Converts connection trees between JsonElement input and JsonObject output: ReadItem recurses
 * into children and hands the rdp and ssh blocks to ReadRdp and ReadSsh, while WriteItem mirrors
 * it through WriteSsh. The Str, Bool, Int and UInt helpers return null for a missing key or a
 * value of the wrong JSON type, so each field falls back to a default instead of failing. Only a
 * non-object item, a bad id or a non-array children value throws FormatException. On the write
 * side, optional values are left out exactly when the read side would restore the same value from
 * its fallback.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MRemoteWin.Core;

/// <summary>Reads and writes connection items in the v2 JSON format.</summary>
public static class ConnectionJson
{
    /// <summary>Uppercase id string, the wire form of every id (D format).</summary>
    public static string IdString(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>Parses one item object. The id must be present and valid; everything else defaults.</summary>
    public static ConnectionItem ReadItem(JsonElement e)
    {
        // Every item, each nested child included, must be an object; this check comes first
        // because TryGetProperty cannot be called on any other kind of element.
        if (e.ValueKind != JsonValueKind.Object)
            throw new FormatException(CoreStrings.JsonNotAnObject);
        // The id must be a JSON string in hyphenated D form, so a number, a braced id or the
        // 32-digit N form fails here, while lowercase hex passes and is written back uppercase by
        // IdString.
        if (!e.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(idEl.GetString(), "D", out var id))
            throw new FormatException(CoreStrings.JsonIdMissing);

        // A missing or unrecognised proto gives null and then the enum's default value, which also
        // picks the fallback port at the end of the initializer.
        var proto = ConnectionProtocols.FromWire(Str(e, "proto")) ?? default;
        // A missing name becomes "?" and the other text fields become empty strings, except
        // folderColor, folderIcon and extApp, which stay null so WriteItem can leave them out
        // again.
        var item = new ConnectionItem(Str(e, "name") ?? "?", proto, id)
        {
            IsFolder = Bool(e, "isFolder") ?? false,
            IsExpanded = Bool(e, "isExpanded") ?? false,
            FolderColor = Str(e, "folderColor"),
            FolderIcon = Str(e, "folderIcon"),
            DescriptionText = Str(e, "descriptionText") ?? "",
            Host = Str(e, "host") ?? "",
            Username = Str(e, "username") ?? "",
            Domain = Str(e, "domain") ?? "",
            Panel = PanelName.Normalize(Str(e, "panel") ?? ""),
            InheritUsername = Bool(e, "inheritUsername") ?? false,
            InheritDomain = Bool(e, "inheritDomain") ?? false,
            InheritPassword = Bool(e, "inheritPassword") ?? false,
            Rdp = e.TryGetProperty("rdp", out var rdp) ? ReadRdp(rdp) : new RdpSettings(),
            Ssh = e.TryGetProperty("ssh", out var ssh) ? ReadSsh(ssh) : new SshSettings(),
            ExtApp = Str(e, "extApp"),
            // Port absent -> protocol default.
            Port = Int(e, "port") ?? ConnectionProtocols.DefaultPort(proto),
        };
        // A children key holding JSON null is treated like an absent key and leaves Children as
        // the constructor set it.
        if (e.TryGetProperty("children", out var children) && children.ValueKind != JsonValueKind.Null)
        {
            if (children.ValueKind != JsonValueKind.Array)
                throw new FormatException(CoreStrings.JsonChildrenNotArray);
            // Each child goes through the same checks, so one bad descendant anywhere in the tree
            // aborts the whole read instead of being skipped.
            item.Children = children.EnumerateArray().Select(ReadItem).ToList();
        }
        return item;
    }

    /// <summary>Reads an SSH settings block; a missing block yields the old implicit defaults.</summary>
    public static SshSettings ReadSsh(JsonElement e)
    {
        // Unlike ReadItem this never throws: a non-object block gives a fresh SshSettings, and an
        // object with keys missing uses the fallbacks below, such as UseAgent true and JumpPort
        // 22.
        if (e.ValueKind != JsonValueKind.Object)
            return new SshSettings();
        return new SshSettings
        {
            ExtraArguments = Str(e, "extraArguments") ?? "",
            IdentityFile = Str(e, "identityFile") ?? "",
            UseAgent = Bool(e, "useAgent") ?? true,
            IdentitiesOnly = Bool(e, "identitiesOnly") ?? false,
            JumpHost = Str(e, "jumpHost") ?? "",
            JumpUser = Str(e, "jumpUser") ?? "",
            JumpPort = Int(e, "jumpPort") ?? 22,
        };
    }

    /// <summary>Writes one connection's ssh block; default values are omitted so a file
    /// round-trips byte for byte.</summary>
    public static JsonObject WriteSsh(SshSettings settings)
    {
        // extraArguments is always written; every other key is written only when it differs from
        // the fallback ReadSsh uses, so settings read from an empty block write back with
        // extraArguments alone.
        var ssh = new JsonObject { ["extraArguments"] = settings.ExtraArguments };
        if (settings.IdentityFile.Length > 0) ssh["identityFile"] = settings.IdentityFile;
        // ReadSsh falls back to true, so only false needs storing.
        if (!settings.UseAgent) ssh["useAgent"] = false;
        if (settings.IdentitiesOnly) ssh["identitiesOnly"] = true;
        if (settings.JumpHost.Length > 0) ssh["jumpHost"] = settings.JumpHost;
        if (settings.JumpUser.Length > 0) ssh["jumpUser"] = settings.JumpUser;
        // 22 is ReadSsh's fallback, so a port of 2222 is stored while 22 is dropped.
        if (settings.JumpPort != 22) ssh["jumpPort"] = settings.JumpPort;
        return ssh;
    }

    /// <summary>RDP settings present but invalid fall back to the old per-connection defaults.</summary>
    private static RdpSettings ReadRdp(JsonElement e)
    {
        // Each field falls back on its own to a fresh RdpSettings, so a block holding only
        // "colorDepth" : "16" keeps every default, because a string is not a number for Int.
        var defaults = new RdpSettings();
        // A block that is not an object, such as null or an array, yields the defaults as a whole.
        if (e.ValueKind != JsonValueKind.Object)
            return defaults;
        // KeyboardLayout goes through UInt, so a negative number or one beyond the uint range
        // falls back to the default.
        return new RdpSettings
        {
            Resolution = RdpResolutions.FromWire(Str(e, "resolution")) ?? defaults.Resolution,
            ColorDepth = Int(e, "colorDepth") ?? defaults.ColorDepth,
            RedirectClipboard = Bool(e, "redirectClipboard") ?? defaults.RedirectClipboard,
            RedirectDrives = Bool(e, "redirectDrives") ?? defaults.RedirectDrives,
            RedirectSound = Bool(e, "redirectSound") ?? defaults.RedirectSound,
            ConnectToConsole = Bool(e, "connectToConsole") ?? defaults.ConnectToConsole,
            IgnoreCertificate = Bool(e, "ignoreCertificate") ?? defaults.IgnoreCertificate,
            GatewayHost = Str(e, "gatewayHost") ?? defaults.GatewayHost,
            KeyboardLayout = UInt(e, "keyboardLayout") ?? defaults.KeyboardLayout,
            HighDpi = Bool(e, "highDPI") ?? defaults.HighDpi,
            Nla = Bool(e, "nla") ?? defaults.Nla,
            SoundAtRemote = Bool(e, "soundAtRemote") ?? defaults.SoundAtRemote,
            DisplayWallpaper = Bool(e, "displayWallpaper") ?? defaults.DisplayWallpaper,
            DisplayThemes = Bool(e, "displayThemes") ?? defaults.DisplayThemes,
            FontSmoothing = Bool(e, "fontSmoothing") ?? defaults.FontSmoothing,
            DesktopComposition = Bool(e, "desktopComposition") ?? defaults.DesktopComposition,
            CacheBitmaps = Bool(e, "cacheBitmaps") ?? defaults.CacheBitmaps,
            RedirectPrinters = Bool(e, "redirectPrinters") ?? defaults.RedirectPrinters,
            RedirectSmartCards = Bool(e, "redirectSmartCards") ?? defaults.RedirectSmartCards,
            LoadBalanceInfo = Str(e, "loadBalanceInfo") ?? defaults.LoadBalanceInfo,
            IdleMinutes = Int(e, "idleMinutes") ?? defaults.IdleMinutes,
        };
    }

    /// <summary>Writes one connection. Key order is irrelevant (the pretty-printer sorts
    /// keys), so only the set of values matters.</summary>
    public static JsonObject WriteItem(ConnectionItem item)
    {
        // Unlike the ssh block, every base field and every rdp field is written unconditionally,
        // and panel is normalised here just as on read.
        var obj = new JsonObject
        {
            ["id"] = IdString(item.Id),
            ["name"] = item.Name,
            ["isFolder"] = item.IsFolder,
            ["isExpanded"] = item.IsExpanded,
            ["descriptionText"] = item.DescriptionText,
            ["host"] = item.Host,
            ["port"] = item.Port,
            ["proto"] = ConnectionProtocols.Wire(item.Proto),
            ["username"] = item.Username,
            ["domain"] = item.Domain,
            ["panel"] = PanelName.Normalize(item.Panel),
            ["inheritUsername"] = item.InheritUsername,
            ["inheritDomain"] = item.InheritDomain,
            ["inheritPassword"] = item.InheritPassword,
            ["rdp"] = new JsonObject
            {
                ["resolution"] = RdpResolutions.Wire(item.Rdp.Resolution),
                ["colorDepth"] = item.Rdp.ColorDepth,
                ["redirectClipboard"] = item.Rdp.RedirectClipboard,
                ["redirectDrives"] = item.Rdp.RedirectDrives,
                ["redirectSound"] = item.Rdp.RedirectSound,
                ["connectToConsole"] = item.Rdp.ConnectToConsole,
                ["ignoreCertificate"] = item.Rdp.IgnoreCertificate,
                ["gatewayHost"] = item.Rdp.GatewayHost,
                ["keyboardLayout"] = item.Rdp.KeyboardLayout,
                ["highDPI"] = item.Rdp.HighDpi,
                ["nla"] = item.Rdp.Nla,
                ["soundAtRemote"] = item.Rdp.SoundAtRemote,
                ["displayWallpaper"] = item.Rdp.DisplayWallpaper,
                ["displayThemes"] = item.Rdp.DisplayThemes,
                ["fontSmoothing"] = item.Rdp.FontSmoothing,
                ["desktopComposition"] = item.Rdp.DesktopComposition,
                ["cacheBitmaps"] = item.Rdp.CacheBitmaps,
                ["redirectPrinters"] = item.Rdp.RedirectPrinters,
                ["redirectSmartCards"] = item.Rdp.RedirectSmartCards,
                ["loadBalanceInfo"] = item.Rdp.LoadBalanceInfo,
                ["idleMinutes"] = item.Rdp.IdleMinutes,
            },
            ["ssh"] = WriteSsh(item.Ssh),
        };
        // ReadItem's Str returns null for an absent key, so dropping nulls here reads back as the
        // same null.
        if (item.FolderColor is { } fc) obj["folderColor"] = fc;   // optionals omitted when nil
        if (item.FolderIcon is { } fi) obj["folderIcon"] = fi;
        if (item.ExtApp is { } ea) obj["extApp"] = ea;
        // A null Children list writes no key, while an empty list writes an empty array that
        // ReadItem turns back into an empty list, so the two cases stay distinct.
        if (item.Children is { } kids)
            obj["children"] = new JsonArray(kids.Select(c => (JsonNode?)WriteItem(c)).ToArray());
        return obj;
    }

    /// <summary>
    /// A value of another JSON type, JSON null included, counts as missing and yields null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    /// <summary>
    /// TryGetInt32 rejects fractions and values outside the int range, so 3.5 or 3000000000 give
    /// null and the caller's default applies.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var r)
            ? r : null;

    private static uint? UInt(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt32(out var r)
            ? r : null;
}
