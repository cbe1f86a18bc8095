/*
 * Mirrors the ConnectionStore item hierarchy as reusable TreeNodeViewModel objects, keyed by Id in
 * _nodes. Sync runs at construction, on every store Changed event and on query edits. It
 * recomputes the ids matching the query, updates or creates nodes recursively and reorders each
 * child collection in place. It then drops nodes for vanished ids and clears a selection that no
 * longer exists. Selection flows from a node's IsSelected through OnNodeSelected into SetSelected,
 * which raises SelectionChanged.
 */
using System.Collections.ObjectModel;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

public sealed class TreeViewModel : ObservableObject
{
    readonly Dictionary<Guid, TreeNodeViewModel> _nodes = [];
    /// <summary>
    /// Null when Matching returns no set, so every node is visible and IsSearching is false;
    /// otherwise only the ids in it are visible.
    /// </summary>
    HashSet<Guid>? _visible;
    string _query = "";
    IReadOnlySet<Guid> _open = new HashSet<Guid>();

    public ObservableCollection<TreeNodeViewModel> Roots { get; } = [];

    public TreeViewModel(ConnectionStore store)
    {
        Store = store;
        store.Changed += Sync;
        Sync();
    }

    public ConnectionStore Store { get; }

    public string Query
    {
        get => _query;
        set
        {
            if (!Set(ref _query, value)) return;
            var wasSearching = IsSearching;
            Sync();
            // Each node's IsExpanded depends on IsSearching, so when search mode flips every node
            // re-raises it.
            if (wasSearching != IsSearching)
                foreach (var node in _nodes.Values) node.RefreshExpansion();
        }
    }

    public bool IsSearching => _visible is not null;
    public TreeNodeViewModel? Selected { get; private set; }
    public event Action? SelectionChanged;

    public TreeNodeViewModel? Node(Guid id) => _nodes.GetValueOrDefault(id);

    public void SetOpen(IReadOnlySet<Guid> ids)
    {
        // The set is kept so that Sync can mark nodes it creates later.
        _open = ids;
        foreach (var (id, node) in _nodes) node.IsOpen = ids.Contains(id);
    }

    public void Sync()
    {
        _visible = ConnectionTree.Matching(Store.Items, _query);
        var seen = new HashSet<Guid>();
        SyncList(Roots, Store.Items, seen);
        // ToList copies the stale keys first, because removing from a dictionary while enumerating
        // it throws.
        foreach (var id in _nodes.Keys.Where(id => !seen.Contains(id)).ToList()) _nodes.Remove(id);
        if (Selected is { } selected && !seen.Contains(selected.Id)) SetSelected(null);
        OnPropertyChanged(nameof(IsSearching));
    }

    void SyncList(ObservableCollection<TreeNodeViewModel> target, List<ConnectionItem> items, HashSet<Guid> seen)
    {
        var ordered = new List<TreeNodeViewModel>(items.Count);
        foreach (var item in items)
        {
            if (!_nodes.TryGetValue(item.Id, out var node))
            {
                node = new TreeNodeViewModel(this, item.Id);
                _nodes[item.Id] = node;
            }
            seen.Add(item.Id);
            node.Update(item, item.IsFolder ? Store.FolderCounts.GetValueOrDefault(item.Id) : null,
                visible: _visible is null || _visible.Contains(item.Id));
            node.IsOpen = _open.Contains(item.Id);
            SyncList(node.Children, item.Children ?? [], seen);
            ordered.Add(node);
        }
        if (target.SequenceEqual(ordered)) return;
        // The collection is edited with Move and Insert instead of being replaced, so existing
        // bound items stay. For example, with target [A,B,C] and ordered [C,A], C moves from 2 to
        // 0 giving [C,A,B], and A already matches. Every ordered node ends up at the front, so
        // anything left over sits at the tail and is removed below.
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], ordered[i])) continue;
            var current = target.IndexOf(ordered[i]);
            if (current >= 0) target.Move(current, i);
            else target.Insert(i, ordered[i]);
        }
        while (target.Count > ordered.Count) target.RemoveAt(target.Count - 1);
    }

    public void Select(Guid? id)
    {
        // A null or unknown id clears the selection. Otherwise selection goes through the node's
        // setter, so its flag and Selected stay in step.
        var node = id is { } value ? Node(value) : null;
        if (node is null) SetSelected(null);
        else node.IsSelected = true;
    }

    internal void OnNodeSelected(TreeNodeViewModel node) => SetSelected(node);

    void SetSelected(TreeNodeViewModel? node)
    {
        // Deselects the previous node before storing the new one, and raises SelectionChanged only
        // on a real change.
        if (Selected == node) return;
        Selected?.Deselect();
        Selected = node;
        OnPropertyChanged(nameof(Selected));
        SelectionChanged?.Invoke();
    }
}
