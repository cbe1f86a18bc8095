/*
 * Holds one connection or folder in the tree view. TreeViewModel creates one per Id and calls
 * Update on every sync, which copies the item's fields and raises notifications only for what
 * changed, including derived properties such as Glyph and ToolTip. While a search runs, expansion
 * is read from the owning tree, and user toggles are written back to the store. Selection is
 * reported to the tree, which clears the previous node through Deselect.
 */
using System.Collections.ObjectModel;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

public sealed class TreeNodeViewModel : ObservableObject
{
    readonly TreeViewModel _tree;
    bool _isFolder;
    ConnectionProtocol _proto;
    int? _count;
    bool _expanded;
    bool _isSelected;
    bool _isOpen;
    bool _isVisible = true;

    public ObservableCollection<TreeNodeViewModel> Children { get; } = [];

    internal TreeNodeViewModel(TreeViewModel tree, Guid id)
    {
        _tree = tree;
        Id = id;
    }

    public Guid Id { get; }
    public string Name { get; private set; } = "";
    public string Host { get; private set; } = "";
    public bool IsFolder { get => _isFolder; }
    public ConnectionProtocol Proto { get => _proto; }

    public string Glyph => GlyphFor(_isFolder, _proto);

    /// <summary>
    /// Folders get one glyph whatever their protocol. Rdp and Vnc each have their own, and every
    /// other protocol shares the last.
    /// </summary>
    public static string GlyphFor(bool isFolder, ConnectionProtocol proto) => isFolder
        ? "\uE8B7"
        : proto switch
        {
            ConnectionProtocol.Rdp => "\uE7F4",
            ConnectionProtocol.Vnc => "\uE756",
            _ => "\uE774",
        };

    public bool IsOpen
    {
        get => _isOpen;
        internal set => Set(ref _isOpen, value);
    }

    /// <summary>
    /// Empty for connections and for folders without a count; a folder with count 3 shows "3".
    /// </summary>
    public string CountText => _isFolder && _count is { } count ? count.ToString() : "";

    public string ToolTip => _isFolder ? Name : $"{Name} — {ConnectionProtocols.Wire(_proto)} {Host}";

    public bool IsExpanded
    {
        // While searching, every node reports expanded and the setter ignores input, so the forced
        // expansion of a search is never saved to the store.
        get => _tree.IsSearching || _expanded;
        set
        {
            if (_tree.IsSearching || value == _expanded) return;
            _expanded = value;
            _tree.Store.SetExpanded(Id, value);
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!Set(ref _isSelected, value)) return;
            // Only a change to true is reported to the tree.
            if (value) _tree.OnNodeSelected(this);
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set => Set(ref _isVisible, value);
    }

    internal void Update(ConnectionItem item, int? count, bool visible)
    {
        if (Name != item.Name) { Name = item.Name; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(ToolTip)); }
        if (Host != item.Host) { Host = item.Host; OnPropertyChanged(nameof(Host)); OnPropertyChanged(nameof(ToolTip)); }
        if (_isFolder != item.IsFolder || _proto != item.Proto)
        {
            _isFolder = item.IsFolder;
            _proto = item.Proto;
            OnPropertyChanged(nameof(IsFolder));
            OnPropertyChanged(nameof(Proto));
            OnPropertyChanged(nameof(Glyph));
            OnPropertyChanged(nameof(ToolTip));
        }
        if (_count != count) { _count = count; OnPropertyChanged(nameof(CountText)); }
        // Expansion from the store is taken directly, without calling Store.SetExpanded, so a sync
        // does not write back what it just read.
        if (_expanded != item.IsExpanded) { _expanded = item.IsExpanded; OnPropertyChanged(nameof(IsExpanded)); }
        IsVisible = visible;
    }

    internal void RefreshExpansion() => OnPropertyChanged(nameof(IsExpanded));

    internal void Deselect()
    {
        // Writes the field without going through the setter, so deselection does not call back
        // into OnNodeSelected.
        _isSelected = false;
        OnPropertyChanged(nameof(IsSelected));
    }
}
