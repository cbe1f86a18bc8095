/*
 * Reads an older connection-file XML (ConfVersion below 3) into a tree of ConnectionItem objects
 * plus a map of decrypted passwords. ImportFile reads the bytes and hands them to ImportData.
 * ImportData parses the root and picks AES-GCM or AES-CBC decryption from the version and
 * attributes. It then checks the master password against the Protected attribute and, when the
 * whole file is encrypted, decrypts and reparses its body. ParseChildren walks Node elements
 * recursively with one shared ParseState that carries the decrypt function and collects passwords,
 * skipped entries and the connection count, while MapProtocol, MapRdp, Attr and Bool translate
 * attribute strings.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace MRemoteWin.Core;

/// <summary>
/// Imports mRemoteNG <c>confCons.xml</c> files with a format version below 3.0.
/// </summary>
public sealed class ConfConsImporter
{
    /// <summary>
    /// Passwords maps each item's Id to its decrypted password, and Skipped holds one label per
    /// dropped node. Count counts connections only, since ParseChildren increments it only in the
    /// non-folder branch.
    /// </summary>
    private sealed class ParseState(Func<string, string> decrypt)
    {
        public Func<string, string> Decrypt { get; } = decrypt;
        public Dictionary<Guid, string> Passwords { get; } = [];
        public List<string> Skipped { get; } = [];
        public int Count { get; set; }
    }

    public ConfConsImportResult ImportFile(string path, string? masterPassword = null)
    {
        byte[] bytes;
        // Read and permission errors are rethrown as ConfConsImportException.InvalidXml carrying
        // the system message.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw ConfConsImportException.InvalidXml(ex.Message); }
        return ImportData(bytes, masterPassword);
    }

    public ConfConsImportResult ImportData(byte[] data, string? masterPassword = null)
    {
        var root = Parse(() => XmlReader.Create(new MemoryStream(data), Settings));
        // Commas become dots, so a value written as "2,6" parses as 2.6 under the invariant
        // culture; a missing or unparseable ConfVersion becomes 0 and so takes the CBC path.
        double version = double.TryParse((Attr(root, "ConfVersion") ?? "").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        if (version >= 3) throw ConfConsImportException.UnsupportedVersion(version);

        // GCM is chosen from version 2.6 on, or whenever EncryptionEngine is present at all; for
        // example ConfVersion 2.5 without that attribute decrypts with AES-CBC.
        bool useAead = version >= 2.6 || Attr(root, "EncryptionEngine") != null;
        // KdfIterations only matters for GCM and falls back to 1000 when absent or not an integer.
        int iterations = int.TryParse(Attr(root, "KdfIterations"), out var it) ? it : 1000;
        // Null and empty master passwords both fall back to the built-in default.
        string password = string.IsNullOrEmpty(masterPassword) ? MRNGCrypto.DefaultPassword : masterPassword;

        string Decrypt(string cipher) => useAead
            ? MRNGCrypto.DecryptAead(cipher, password, iterations)
            : MRNGCrypto.DecryptLegacy(cipher, password);

        // The Protected attribute only decrypts with the right password.
        if (Attr(root, "Protected") is { Length: > 0 } protectedAttr)
        {
            // The result is discarded; only a throw matters. A null masterPassword reports
            // PasswordRequired, while any supplied one, even an empty string, reports
            // WrongPassword.
            try { Decrypt(protectedAttr); }
            catch (Exception ex) when (ex is MRNGCryptoException or ArgumentException)
            { throw masterPassword == null ? ConfConsImportException.PasswordRequired() : ConfConsImportException.WrongPassword(); }
        }

        XElement tree = root;
        if (string.Equals(Attr(root, "FullFileEncryption"), "true", StringComparison.OrdinalIgnoreCase))
        {
            // The encrypted body is the root's trimmed text; once decrypted it holds bare Node
            // elements, which is why it is wrapped in a Root element before parsing.
            string inner = Decrypt(root.Value.Trim());
            tree = Parse(() => XmlReader.Create(new StringReader("<Root>" + inner + "</Root>"), Settings));
        }

        // One state object serves the whole recursion, so counts, passwords and skipped entries
        // from nested folders accumulate in it.
        var state = new ParseState(Decrypt);
        var items = ParseChildren(tree, state);
        return new ConfConsImportResult(items, state.Passwords, state.Count, state.Skipped);
    }

    /// <summary>Parse a document from a fresh reader (XDocument.Load(XmlReader) moves
    /// the reader to the end of the document, so each use needs its own reader).</summary>
    private static XElement Parse(Func<XmlReader> open)
    {
        try
        {
            using var reader = open();
            // A document without a root element becomes InvalidXml, and XmlException from the
            // reader is mapped the same way below.
            return XDocument.Load(reader).Root ?? throw ConfConsImportException.InvalidXml(CoreStrings.NoRootElement);
        }
        catch (XmlException ex) { throw ConfConsImportException.InvalidXml(ex.Message); }
    }

    /// <summary>
    /// DTDs are rejected and no resolver is set, for both the file and any decrypted body.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

    private static List<ConnectionItem> ParseChildren(XElement element, ParseState state)
    {
        var items = new List<ConnectionItem>();
        foreach (var node in element.Elements("Node"))
        {
            // Nodes without a Name get "?", and the same label appears in the skipped list.
            string name = Attr(node, "Name") ?? "?";
            ConnectionItem item;

            // Folders recurse into their own Node children and are not counted; Expanded defaults
            // to true when absent.
            if (Attr(node, "Type") == "Container")
            {
                item = ConnectionItem.Folder(name);
                item.IsExpanded = Bool(node, "Expanded") ?? true;
                item.Children = ParseChildren(node, state);
            }
            else
            {
                // A node whose protocol has no mapping adds an entry such as "Server (value)" to
                // Skipped and contributes nothing else, not even its password.
                if (MapProtocol(Attr(node, "Protocol")) is not { } protocol)
                {
                    // Unsupported protocols are skipped.
                    state.Skipped.Add(name + " (" + (Attr(node, "Protocol") ?? "?") + ")");
                    continue;
                }
                item = new ConnectionItem(name, protocol)
                {
                    Host = Attr(node, "Hostname") ?? "",
                    Rdp = MapRdp(node),
                };
                // A missing, non-numeric, zero or negative Port leaves the item's own default
                // port.
                if (int.TryParse(Attr(node, "Port"), out int port) && port > 0) item.Port = port;
                // ExtApp is read only for ExtApp connections and only when non-empty.
                if (protocol == ConnectionProtocol.ExtApp && Attr(node, "ExtApp") is { Length: > 0 } ext)
                    item.ExtApp = ext;
                if (Attr(node, "Panel") is { } panel) item.Panel = PanelName.FromLegacy(panel);
                state.Count++;
            }

            // These fields and the inherit flags below apply to folders as well as connections.
            item.DescriptionText = Attr(node, "Descr") ?? "";
            item.Username = Attr(node, "Username") ?? "";
            item.Domain = Attr(node, "Domain") ?? "";
            // "Inherit" sets all three flags; each specific flag can also set its own.
            var inherit = Bool(node, "Inherit") == true;
            item.InheritUsername = inherit || Bool(node, "InheritUsername") == true;
            item.InheritDomain = inherit || Bool(node, "InheritDomain") == true;
            item.InheritPassword = inherit || Bool(node, "InheritPassword") == true;

            // Passwords that fail to decode or decrypt are dropped without an error, and an empty
            // plaintext is not stored.
            if (Attr(node, "Password") is { Length: > 0 } pw)
                try { if (state.Decrypt(pw) is { Length: > 0 } plain) state.Passwords[item.Id] = plain; }
                catch (Exception ex) when (ex is MRNGCryptoException or ArgumentException) { }
            items.Add(item);
        }
        return items;
    }

    /// <summary>Maps the Protocol attribute; SSH1 and SSH2 both map to SSH.</summary>
    internal static ConnectionProtocol? MapProtocol(string? value) => value?.ToUpperInvariant() switch
    {
        "RDP" => ConnectionProtocol.Rdp,
        "SSH" or "SSH1" or "SSH2" => ConnectionProtocol.Ssh,
        "TELNET" => ConnectionProtocol.Telnet,
        "RAW" => ConnectionProtocol.Raw,
        "VNC" => ConnectionProtocol.Vnc,
        "HTTP" => ConnectionProtocol.Http,
        "HTTPS" => ConnectionProtocol.Https,
        "EXTAPP" => ConnectionProtocol.ExtApp,
        _ => null,   // anything else is not importable
    };

    /// <summary>Reads the RDP attributes of a node.
    /// Colours are "Colors&lt;bpp&gt;"; Resolution is "Res1280x1024" or Fullscreen/SmartSize.
    /// RedirectSound is BringToThisComputer / LeaveAtRemoteComputer / DoNotPlay.
    /// The toggles are only read when present, otherwise the defaults stay.</summary>
    internal static RdpSettings MapRdp(XElement node)
    {
        // Starts from RdpSettings defaults; several fields below fall back to fixed values rather
        // than those defaults when the attribute is absent.
        var rdp = new RdpSettings();
        switch (Attr(node, "Resolution"))
        {
            case "Fullscreen": rdp.Resolution = RdpResolution.Fullscreen; break;
            case "SmartSize": rdp.Resolution = RdpResolution.SmartSize; break;
            // Any other value has "Res" removed, so "Res1280x1024" is looked up as "1280x1024"; an
            // unknown size gives the enum default, and a missing attribute matches no case.
            case { } r: rdp.Resolution = RdpResolutions.FromWire(r.Replace("Res", "")) ?? default; break;
        }
        // Missing or unrecognised values give 32 bits per pixel.
        rdp.ColorDepth = Attr(node, "Colors") switch
        {
            "Colors256" => 8, "Colors15Bit" => 15, "Colors16Bit" => 16, "Colors24Bit" => 24,
            _ => 32,
        };
        // Clipboard redirection stays on unless the attribute is present and not "true".
        rdp.RedirectClipboard = Bool(node, "RedirectClipboard") ?? true;
        // RedirectDiskDrives may also hold "None".
        if (Attr(node, "RedirectDiskDrives") is { } drives)
            rdp.RedirectDrives = drives.ToLowerInvariant() is not ("false" or "none");
        // Absent or BringToThisComputer enables local sound; LeaveAtRemoteComputer sets
        // SoundAtRemote instead, and DoNotPlay leaves both false.
        rdp.RedirectSound = Attr(node, "RedirectSound") is null or "BringToThisComputer";
        rdp.SoundAtRemote = Attr(node, "RedirectSound") == "LeaveAtRemoteComputer";
        // From here each toggle keeps its RdpSettings default when absent, and a present value
        // other than "true" counts as false.
        rdp.Nla = Bool(node, "UseCredSsp") ?? rdp.Nla;
        rdp.DisplayWallpaper = Bool(node, "DisplayWallpaper") ?? rdp.DisplayWallpaper;
        rdp.DisplayThemes = Bool(node, "DisplayThemes") ?? rdp.DisplayThemes;
        rdp.FontSmoothing = Bool(node, "EnableFontSmoothing") ?? rdp.FontSmoothing;
        rdp.DesktopComposition = Bool(node, "EnableDesktopComposition") ?? rdp.DesktopComposition;
        rdp.CacheBitmaps = Bool(node, "CacheBitmaps") ?? rdp.CacheBitmaps;
        rdp.RedirectPrinters = Bool(node, "RedirectPrinters") ?? rdp.RedirectPrinters;
        rdp.RedirectSmartCards = Bool(node, "RedirectSmartCards") ?? rdp.RedirectSmartCards;
        rdp.LoadBalanceInfo = Attr(node, "LoadBalanceInfo") ?? "";
        // The idle timeout becomes 0 when missing or non-numeric.
        rdp.IdleMinutes = int.TryParse(Attr(node, "RDPMinutesToIdleTimeout"), out int idle) ? idle : 0;
        rdp.ConnectToConsole = Bool(node, "ConnectToConsole") ?? false;
        // The gateway host is taken only when a usage method is given and it is not "Never";
        // otherwise GatewayHost keeps its default.
        if (Attr(node, "RDGatewayUsageMethod") is { } gw && gw != "Never")
            rdp.GatewayHost = Attr(node, "RDGatewayHostname") ?? "";
        return rdp;
    }

    private static string? Attr(XElement element, string name) => element.Attribute(name)?.Value;
    /// <summary>
    /// Returns null when the attribute is absent, true only for "true" in any letter case, and
    /// false for every other value, such as "1" or "yes".
    /// </summary>
    private static bool? Bool(XElement element, string name) =>
        Attr(element, name) is { } v ? v.ToLowerInvariant() == "true" : null;
}
