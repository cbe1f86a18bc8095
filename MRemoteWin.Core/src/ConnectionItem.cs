namespace MRemoteWin.Core;

/// <summary>A connection or a folder of connections in the sidebar tree.</summary>
public sealed class ConnectionItem
{
    // --- structure ---
    public Guid Id { get; set; }
    public string Name { get; set; }
    public bool IsFolder { get; set; }
    public List<ConnectionItem> Children { get; set; }
    public bool IsExpanded { get; set; }

    // --- styling ---
    /// <summary>Folder color/icon, stored as wire strings ("red", "star") so file.json
    /// stays language-agnostic and forward-compatible with unknown colors/icons.</summary>
    public string FolderColor { get; set; }
    public string FolderIcon { get; set; }
    /// <summary>Parsed <see cref="FolderColor"/>, or null when unset/unknown.</summary>
    public ItemColor? Color => ItemStyle.Parse<ItemColor>(FolderColor);
    /// <summary>Parsed <see cref="FolderIcon"/>, or null when unset/unknown.</summary>
    public ItemIcon? Icon => ItemStyle.Parse<ItemIcon>(FolderIcon);

    // --- connection (unused on folders) ---
    public string DescriptionText { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public ConnectionProtocol Proto { get; set; }
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    public bool InheritUsername { get; set; }
    public bool InheritDomain { get; set; }
    public bool InheritPassword { get; set; }
    /// <summary>Named folder in the sidebar; "" is the implicit General bucket.</summary>
    public string Panel { get; set; } = "";
    public RdpSettings Rdp { get; set; } = new();
    public SshSettings Ssh { get; set; } = new();
    /// <summary>Saved protocol-package filename (protocol.extapp); empty when unset.</summary>
    public string? ExtApp { get; set; }

    public ConnectionItem(string name, ConnectionProtocol proto = ConnectionProtocol.Rdp, Guid? id = null)
    {
        Id = id ?? Guid.NewGuid();
        Name = name;
        Proto = proto;
        Port = ConnectionProtocols.DefaultPort(proto);
    }

    public static ConnectionItem Folder(string name, IEnumerable<ConnectionItem>? children = null, Guid? id = null) =>
        new(name, id: id) { IsFolder = true, Children = children?.ToList() ?? new(), IsExpanded = true };

    /// <summary>Deep copy (children included); backs the property grid and undo snapshots.</summary>
    public ConnectionItem Clone()
    {
        // MemberwiseClone shares Rdp, Ssh and Children with the source, so each is replaced below
        // to keep edits on the copy from reaching the original.
        var copy = (ConnectionItem)MemberwiseClone();
        // Both records hold only value types and strings, so an empty with-expression yields an
        // independent copy.
        copy.Rdp = Rdp with { };
        copy.Ssh = Ssh with { };
        // Stays null for non-folders; folder children are cloned recursively.
        copy.Children = Children?.Select(c => c.Clone()).ToList();
        return copy;
    }

    /// <summary>Structural equality (children included), for undo no-op detection.</summary>
    public bool ContentEquals(ConnectionItem other)
    {
        // Rdp and Ssh compare by record value equality; Color and Icon are not compared because
        // they derive from FolderColor and FolderIcon.
        if (Id != other.Id || Name != other.Name || IsFolder != other.IsFolder || IsExpanded != other.IsExpanded ||
            FolderColor != other.FolderColor || FolderIcon != other.FolderIcon || DescriptionText != other.DescriptionText ||
            Host != other.Host || Port != other.Port ||
            Proto != other.Proto || Username != other.Username || Domain != other.Domain || Panel != other.Panel ||
            InheritUsername != other.InheritUsername || InheritDomain != other.InheritDomain ||
            InheritPassword != other.InheritPassword || Rdp != other.Rdp || Ssh != other.Ssh ||
            ExtApp != other.ExtApp)
            return false;
        // Children match only in the same order, so reordering a folder counts as a change; null
        // and an empty list are not equal.
        if (Children != null)
            return other.Children != null && Children.Count == other.Children.Count &&
                   Children.Zip(other.Children).All(p => p.First.ContentEquals(p.Second));
        return other.Children == null;
    }

    public override string ToString() => $"{Name} ({ConnectionProtocols.Wire(Proto)} {Host})";
}
