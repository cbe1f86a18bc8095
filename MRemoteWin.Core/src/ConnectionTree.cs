using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>
/// Pure operations on the connection tree: recursive lookup, path building,
/// removal, insertion and case/accent-insensitive search.
/// </summary>
public static class ConnectionTree
{
    private static readonly CultureInfo Turkish = new("tr-TR");

    /// <summary>
    /// Flattens the tree into a list of rows to display, honouring the expanded state.
    /// </summary>
    public static List<TreeRow> VisibleRows(List<ConnectionItem> items)
    {
        var rows = new List<TreeRow>();
        void Walk(IEnumerable<ConnectionItem> list, int depth)
        {
            foreach (var item in list)
            {
                // The expander flag depends on having children, not on being a folder. An empty
                // folder shows none.
                rows.Add(new TreeRow(item, depth, item.Children is { Count: > 0 }));
                // A collapsed folder still adds its own row, but none of its descendants.
                if (item.IsFolder && item.IsExpanded)
                {
                    Walk(item.Children ?? [], depth + 1);
                }
            }
        }
        Walk(items, 0);
        return rows;
    }


    /// <summary>
    /// Lower-cases a value under Turkish rules and folds the dotless 'ı'
    /// into 'i', so that comparisons ignore case.
    /// </summary>
    private static string Fold(string value)
    {
        // Under tr-TR, 'I' lowers to 'ı'. Mapping that to 'i' makes "I", "İ", "ı" and "i" all
        // compare equal.
        return value.ToLower(Turkish).Replace('ı', 'i');
    }

    /// <summary>
    /// Returns the set of ids (folders and connections) that match, along
    /// with their ancestors. <c>null</c> means the query is empty (no filter).
    /// </summary>
    public static HashSet<Guid>? Matching(IEnumerable<ConnectionItem> items, string query)
    {
        var q = query.Trim();
        if (q.Length == 0)
        {
            return null;
        }
        // This uses the current culture's comparison. It can disagree with the Turkish folding
        // that MatchRange and Search use, so a filtered row may show no highlight.
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        var visible = new HashSet<Guid>();
        bool Hit(ConnectionItem n)
            => compare.IndexOf(n.Name, q, CompareOptions.IgnoreCase) >= 0
               || compare.IndexOf(n.Host, q, CompareOptions.IgnoreCase) >= 0;
        bool Walk(ConnectionItem node, bool insideHit)
        {
            // Once a node matches, everything beneath it stays visible even if it does not match
            // itself.
            var selfHit = insideHit || Hit(node);
            var childHit = false;
            foreach (var c in node.Children ?? [])
            {
                // Every child is walked, with no early stop, so every matching descendant gets its
                // id added.
                childHit |= Walk(c, selfHit);
            }
            // also visible if a descendant matches (folders)
            if (selfHit || childHit)
            {
                visible.Add(node.Id);
            }
            return selfHit || childHit;
        }
        foreach (var it in items)
        {
            Walk(it, false);
        }
        return visible;
    }

    /// <summary>First item with the given guid (folder or connection).</summary>
    public static ConnectionItem? Find(IEnumerable<ConnectionItem> items, Guid id)
    {
        foreach (ConnectionItem item in items)
        {
            if (item.Id == id)
            {
                return item;
            }
            if (item.Children is { } children)
            {
                ConnectionItem? found = Find(children, id);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    /// <summary>Breadcrumb path including self, top first. Empty if not found.</summary>
    public static List<ConnectionItem> Path(IEnumerable<ConnectionItem> items, Guid id)
    {
        foreach (ConnectionItem item in items)
        {
            if (item.Id == id)
            {
                return [item];
            }
            if (item.Children is { } children)
            {
                var deeper = Path(children, id);
                if (deeper.Count > 0)
                {
                    deeper.Insert(0, item);
                    return deeper;
                }
            }
        }
        return new List<ConnectionItem>();
    }

    /// <summary>The list that directly contains the item — top-level or a folder's children.</summary>
    private static List<ConnectionItem>? ContainingList(List<ConnectionItem> items, Guid id)
    {
        // The current level is checked before any recursion, so the holder returned is the nearest
        // list that directly holds the id.
        if (items.Exists(i => i.Id == id))
        {
            return items;
        }
        foreach (ConnectionItem item in items)
        {
            if (item.Children is { } children)
            {
                List<ConnectionItem>? found = ContainingList(children, id);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    /// <summary>Applies <paramref name="change"/> to an item's properties.</summary>
    public static bool Update(List<ConnectionItem> items, Guid id, Action<ConnectionItem> change)
    {
        ConnectionItem? target = Find(items, id);
        if (target == null)
        {
            return false;
        }
        change(target);
        return true;
    }

    /// <summary>Removes the item with this id; returns it.</summary>
    public static ConnectionItem? Remove(List<ConnectionItem> items, Guid id)
    {
        List<ConnectionItem>? holder = ContainingList(items, id);
        if (holder == null)
        {
            return null;
        }
        // The holder was found by this same id, so the index is never -1.
        var index = holder.FindIndex(i => i.Id == id);
        ConnectionItem removed = holder[index];
        holder.RemoveAt(index);
        return removed;
    }

    /// <summary>
    /// Inserts into a folder's children (expanding it), or at the top-of-tree
    /// list if the destination doesn't exist / isn't a folder.
    /// </summary>
    public static void Insert(List<ConnectionItem> items, ConnectionItem item, Guid? parentId)
    {
        if (parentId.HasValue)
        {
            ConnectionItem? folder = Find(items, parentId.Value);
            // An unknown parent or a connection as parent falls back to adding at the end of the
            // top-level list.
            if (folder != null && folder.IsFolder)
            {
                (folder.Children ??= new()).Add(item);
                folder.IsExpanded = true;
                return;
            }
        }
        items.Add(item);
    }

    /// <summary>Inserts right after the item with <paramref name="siblingId"/>, in the same list.</summary>
    public static void InsertAfter(List<ConnectionItem> items, ConnectionItem item, Guid siblingId)
    {
        List<ConnectionItem>? holder = ContainingList(items, siblingId);
        if (holder != null)
        {
            // The sibling was found in this holder, so the position is at least 1. If the sibling
            // is missing, the item goes to the root's end.
            holder.Insert(holder.FindIndex(i => i.Id == siblingId) + 1, item);
        }
        else
        {
            items.Add(item);
        }
    }

    /// <summary>
    /// Is it legal to move into <paramref name="parentId"/>? It must be a
    /// folder, and neither the item itself nor one of its descendants.
    /// </summary>
    private static bool CanMove(List<ConnectionItem> items, Guid id, Guid? parentId)
    {
        if (id == parentId)
        {
            return false;
        }
        // With no parent the move is to the root, which is always allowed.
        if (parentId is not { } target)
        {
            return true;
        }
        // The target's path from the root includes the target itself. If the moving id appears on
        // it, the target is the item or lies inside it, and the move would cut the subtree off
        // from the tree.
        if (Path(items, target).Exists(n => n.Id == id))
        {
            return false;
        }
        // An unknown target or a connection gives false, so items only ever land in existing
        // folders.
        return Find(items, target)?.IsFolder ?? false;
    }

    /// <summary>
    /// Moves a connection into a folder, expanded so it's visible, or to the
    /// top of the tree when <paramref name="parentId"/> is null. It can't be
    /// moved into itself or into one of its own folders.
    /// </summary>
    public static bool Move(List<ConnectionItem> items, Guid id, Guid? parentId)
    {
        if (!CanMove(items, id, parentId))
        {
            return false;
        }
        // This returns false when the id does not exist, so nothing has changed.
        ConnectionItem? item = Remove(items, id);
        if (item == null)
        {
            return false;
        }
        Insert(items, item, parentId);
        return true;
    }

    /// <summary>
    /// Moves every one of <paramref name="ids"/> into a folder, at
    /// <paramref name="index"/> among what's already there. They keep the
    /// order they're shown in and move as one; items inside another selected
    /// folder move with it. None may be moved into itself or one of its own
    /// folders.
    /// </summary>
    public static bool MoveMany(List<ConnectionItem> items, IReadOnlyList<Guid> ids,
        Guid? parentId, int index)
    {
        // Nested selections are dropped first. Otherwise a child would be pulled out of a folder
        // that is itself moving.
        List<Guid> moving = TopmostInTreeOrder(items, ids);
        // All or nothing: if any one item would land in itself or in its own subtree, nothing
        // moves. An empty or unknown selection also fails.
        if (moving.Count == 0 || moving.Any(id => !CanMove(items, id, parentId)))
        {
            return false;
        }
        List<ConnectionItem> target;
        if (parentId is not { } folderId)
        {
            target = items;
        }
        else
        {
            ConnectionItem folder = Find(items, folderId)!;
            // A folder whose Children is null gets a list here, so the insert has somewhere to go.
            // CanMove has already confirmed the folder exists.
            target = folder.Children ?? (folder.Children = new List<ConnectionItem>());
        }
        // Moved items that sit before the drop position in the target list
        // shift that position back once they are taken out.

        var unmoved = new HashSet<Guid>(moving);
        // Counts how many of the moving items sit before the drop slot in the target list.
        // Example: target [A, B, C, D], moving {B}, index 3: one moved item comes earlier, so
        // after removal the items go in at 2, still right before D.
        var before = target.Take(Math.Clamp(index, 0, target.Count))
            .Count(i => unmoved.Contains(i.Id));

        // Items come out in tree order, so a group dropped together keeps the order in which it
        // was shown. Every id survives CanMove and TopmostInTreeOrder, so Remove does not return
        // null here.
        List<ConnectionItem> taken = moving.Select(id => Remove(items, id)!).ToList();
        // The clamp keeps the position within the shortened list. An index past the end appends,
        // and a negative one inserts at the front.
        target.InsertRange(Math.Clamp(index - before, 0, target.Count), taken);
        if (parentId is { } p)
        {
            Find(items, p)!.IsExpanded = true;
        }
        return true;
    }

    /// <summary>
    /// Puts a connection at an exact place in a list — between two names, or
    /// where a drop happened, rather than only at the end.
    /// </summary>
    public static bool MoveTo(List<ConnectionItem> items, Guid id,
        Guid? parentId, int index)
    {
        if (!CanMove(items, id, parentId))
        {
            return false;
        }
        List<ConnectionItem>? holder = ContainingList(items, id);
        if (holder == null)
        {
            return false;
        }
        List<ConnectionItem> target;
        if (parentId is not { } folderId)
        {
            target = items;
        }
        else
        {
            ConnectionItem folder = Find(items, folderId)!;
            target = folder.Children ?? (folder.Children = new List<ConnectionItem>());
        }

        var from = holder.FindIndex(i => i.Id == id);
        ConnectionItem moving = holder[from];
        holder.RemoveAt(from);
        // Taking it out shifted everything behind it, so a spot further
        // along the same list is one step earlier.
        if (ReferenceEquals(holder, target) && from < index)
        {
            index--;
        }
        target.Insert(Math.Clamp(index, 0, target.Count), moving);
        if (parentId is { } p)
        {
            Find(items, p)!.IsExpanded = true;
        }
        return true;
    }

    /// <summary>
    /// Sorts a folder's children by name. Null sorts the root. Returns whether
    /// anything changed; false when the id isn't a folder.
    /// </summary>
    public static bool Sort(List<ConnectionItem> items, Guid? folderId, bool recursive)
    {
        List<ConnectionItem> list;
        if (folderId is not { } id)
        {
            list = items;
        }
        else
        {
            ConnectionItem? folder = Find(items, id);
            if (folder is not { IsFolder: true })
            {
                return false;
            }
            // An empty or new children list sorts to false.
            list = folder.Children ??= new List<ConnectionItem>();
        }
        return SortList(list, recursive);
    }

    /// <summary>Sorts one list, folders before connections, by name. Returns whether it changed.</summary>
    private static bool SortList(List<ConnectionItem> list, bool recursive)
    {
        List<ConnectionItem> sorted = list
            .OrderBy(i => i.IsFolder ? 0 : 1)
            .ThenBy(i => i.Name, NaturalTurkishComparer.Instance)
            .ToList();
        // The comparison is by item equality, so an unchanged order reports false and the list is
        // not rewritten.
        var changed = !sorted.SequenceEqual(list);
        if (changed)
        {
            list.Clear();
            list.AddRange(sorted);
        }
        if (recursive)
        {
            foreach (ConnectionItem folder in list.Where(i => i.IsFolder))
            {
                // A null Children gets an empty list here. This happens even when nothing is
                // reordered.
                changed |= SortList(folder.Children ??= new List<ConnectionItem>(), true);
            }
        }
        return changed;
    }

    /// <summary>
    /// Selected items in tree order, not in the order the user clicked them.
    /// Any item already covered by a chosen folder is dropped, so dragging a
    /// folder along with its own contents doesn't move them out of it.
    /// </summary>
    public static List<Guid> TopmostInTreeOrder(List<ConnectionItem> items,
        IEnumerable<Guid> ids)
    {
        HashSet<Guid> wanted = ids.ToHashSet();
        var result = new List<Guid>();
        void Walk(IEnumerable<ConnectionItem> list)
        {
            foreach (ConnectionItem c in list)
            {
                // A selected item's subtree is not entered, so anything inside a selected folder
                // is left out.
                if (wanted.Contains(c.Id))
                {
                    result.Add(c.Id);
                }
                else
                {
                    Walk(c.Children ?? new List<ConnectionItem>());
                }
            }
        }
        Walk(items);
        return result;
    }

    /// <summary>Username, domain and password resolved through inheritance along the path from the root to the item.</summary>
    public static ResolvedCredentials ResolveCredentials(IEnumerable<ConnectionItem> items,
        Guid id, Func<Guid, string?> password)
    {
        List<ConnectionItem> chain = Path(items, id);
        if (chain.Count == 0)
        {
            return ResolvedCredentials.Empty;
        }
        // Nearest non-inheriting ancestor's value; the root always supplies.
        string nearest(Func<ConnectionItem, bool> inherits, Func<ConnectionItem, string> value)
        {
            // The walk starts at the item and goes up toward the root. The first node that does
            // not inherit supplies the value. Index 0 supplies it regardless of its flag, so an
            // inheritance chain always ends somewhere.
            for (var k = chain.Count - 1; k >= 0; k--)
            {
                if (!inherits(chain[k]) || k == 0)
                {
                    return value(chain[k]);
                }
            }
            // The loop always returns at k == 0, because chain is non-empty here, so this line
            // never runs.
            return value(chain[^1]);
        }
        return new ResolvedCredentials(
            nearest(n => n.InheritUsername, n => n.Username),
            nearest(n => n.InheritDomain, n => n.Domain),
            nearest(n => n.InheritPassword, n => password(n.Id) ?? ""));
    }

    /// <summary>All connections (not folders) anywhere in the tree, in tree order.</summary>
    public static List<ConnectionItem> AllConnections(IEnumerable<ConnectionItem> items)
        => items.SelectMany(i => i.IsFolder
            ? AllConnections(i.Children ?? new List<ConnectionItem>())
            : new List<ConnectionItem> { i }).ToList();

    /// <summary>Connections under each folder id (a folder counts its whole subtree).</summary>
    public static Dictionary<Guid, int> ConnectionCounts(IEnumerable<ConnectionItem> items)
    {
        var counts = new Dictionary<Guid, int>();
        int Count(IEnumerable<ConnectionItem> list)
        {
            var total = 0;
            foreach (ConnectionItem item in list)
            {
                if (!item.IsFolder)
                {
                    total++;
                    continue;
                }
                // Each folder records its whole subtree count, including nested folders.
                // Connections get no entry.
                var inFolder = Count(item.Children ?? new List<ConnectionItem>());
                counts[item.Id] = inFolder;
                total += inFolder;
            }
            return total;
        }
        Count(items);
        return counts;
    }

    /// <summary>Every id in the tree, folders and connections, including nested ones.</summary>
    public static HashSet<Guid> AllIds(IEnumerable<ConnectionItem> items)
    {
        var ids = new HashSet<Guid>();
        foreach (ConnectionItem item in items)
        {
            ids.Add(item.Id);
            ids.UnionWith(AllIds(item.Children ?? new List<ConnectionItem>()));
        }
        return ids;
    }

    /// <summary>Every item below this one, in tree order. Empty for a connection.</summary>
    public static List<ConnectionItem> Descendants(ConnectionItem item)
        => (item.Children ?? new List<ConnectionItem>())
            .SelectMany(c => new[] { c }.Concat(Descendants(c))).ToList();

    /// <summary>
    /// A copy of the item — children too — under fresh ids, renamed as a copy,
    /// plus where each new id came from so the caller can find the password
    /// it was saved under.
    /// </summary>
    public static (ConnectionItem, Dictionary<Guid, Guid> IdMap) Duplicated(ConnectionItem item)
    {
        (List<ConnectionItem> copy, Dictionary<Guid, Guid> map) = WithFreshIds(new[] { item });
        copy[0].Name = string.Format(CoreStrings.CopyName, copy[0].Name);
        return (copy[0], map);
    }

    /// <summary>
    /// Deep copies of items, each node under a new id, plus a map from each
    /// old id to its new one.
    /// </summary>
    public static (List<ConnectionItem> Items, Dictionary<Guid, Guid> IdMap) WithFreshIds(
        IEnumerable<ConnectionItem> items)
    {
        var map = new Dictionary<Guid, Guid>();
        // Clone is relied on to copy children as well; give walks them and assigns new ids in
        // place.
        List<ConnectionItem> copies = items.Select(i => i.Clone()).ToList();
        void give(ConnectionItem node)
        {
            var id = Guid.NewGuid();
            map[node.Id] = id;
            node.Id = id;
            foreach (ConnectionItem child in node.Children ?? new List<ConnectionItem>())
            {
                give(child);
            }
        }
        copies.ForEach(give);
        return (copies, map);
    }

    /// <summary>
    /// The item with this id as the single root of a list, or the whole top
    /// level when <paramref name="id"/> is null. Empty if not found.
    /// </summary>
    public static List<ConnectionItem> Subtree(List<ConnectionItem> items, Guid? id)
    {
        if (id is not { } wanted)
        {
            return items.ToList();
        }
        ConnectionItem? folder = Find(items, wanted);
        // The found item itself is returned, not a copy, so changing it changes the tree.
        return folder is null ? new List<ConnectionItem>() : new List<ConnectionItem> { folder };
    }

    /// <summary>
    /// Clones of the incoming items in which every id already taken in the
    /// existing tree is replaced by a new one — the other half of
    /// <see cref="WithFreshIds"/>.
    /// </summary>
    public static List<ConnectionItem> ReassigningConflictingIds(
        IEnumerable<ConnectionItem> incoming, IEnumerable<ConnectionItem> existing)
    {
        HashSet<Guid> taken = AllIds(existing);
        List<ConnectionItem> items = incoming.Select(i => i.Clone()).ToList();
        void check(ConnectionItem node)
        {
            if (taken.Contains(node.Id))
            {
                // Only colliding ids change, and nothing records the change. The passwords for
                // these items are matched later by path through MatchPasswords.
                node.Id = Guid.NewGuid();
            }
            foreach (ConnectionItem child in node.Children ?? new List<ConnectionItem>())
            {
                check(child);
            }
        }
        items.ForEach(check);
        return items;
    }

    /// <summary>
    /// Passwords are stored keyed by id, so an import whose ids don't survive
    /// could not find them. Matches each imported item that has a password to
    /// an existing item whose path ends with the same names — connections also
    /// by host and protocol — and skips it when the match isn't unique.
    /// Returns the matched existing id mapped to the password.
    /// </summary>
    public static Dictionary<Guid, string> MatchPasswords(
        IEnumerable<ConnectionItem> imported, IReadOnlyDictionary<Guid, string> passwords,
        IEnumerable<ConnectionItem> existing)
    {
        (List<string> Path, ConnectionItem Item)[] target = 
            Located(existing, new List<string>()).ToArray();
        var result = new Dictionary<Guid, string>();
        foreach (var source in Located(imported, new List<string>()))
        {
            if (!passwords.TryGetValue(source.Item.Id, out var saved))
            {
                continue;
            }
            // A match needs the same kind (folder or connection), a path ending in the same
            // sequence of names, and for connections the same Host and Proto. Example: an imported
            // path [Prod, db1] matches an existing [Site, Prod, db1].
            var hits = target.Where(t => t.Item.IsFolder == source.Item.IsFolder
                && t.Path.Count >= source.Path.Count
                && t.Path.Skip(t.Path.Count - source.Path.Count).SequenceEqual(source.Path)
                && (source.Item.IsFolder
                    || (t.Item.Host == source.Item.Host && t.Item.Proto == source.Item.Proto)))
                .ToList();
            // More than one match is ambiguous; guessing between them could
            // put a password on the wrong host.
            if (hits.Count == 1)
            {
                // If several imported items match the same existing id, the last one wins.
                result[hits[0].Item.Id] = saved;
            }
        }
        return result;
    }

    internal static IEnumerable<(List<string> Path, ConnectionItem Item)> Located(
        IEnumerable<ConnectionItem> items, List<string> prefix)
    {
        foreach (ConnectionItem item in items)
        {
            // Each level gets its own copy of the path, so sibling paths do not share a list. A
            // yielded path remains valid after later items are produced.
            List<string> path = new(prefix) { item.Name };
            yield return (path, item);
            foreach (var hit in Located(item.Children ?? new List<ConnectionItem>(), path))
            {
                yield return hit;
            }
        }
    }

    /// <summary>
    /// The first position in <paramref name="value"/> that matches
    /// <paramref name="query"/>: case- and accent-insensitive, Turkish too —
    /// what a highlight has to show.
    /// </summary>
    public static (int Start, int Length)? MatchRange(string value, string query)
    {
        var q = query.Trim();
        if (q.Length == 0)
        {
            return null;
        }
        // Both sides are folded first. IgnoreNonSpace then drops accents. The returned length is
        // measured in the folded value, so for strings whose length changes under folding, Start
        // and Length may not line up with the original text.
        var start = CultureInfo.InvariantCulture.CompareInfo.IndexOf(
            Fold(value), Fold(q), CompareOptions.IgnoreNonSpace, out var length);
        return start < 0 ? null : (start, length);
    }

    /// <summary>
    /// Case-insensitive search over connection names and hosts; folders
    /// excluded. Each hit carries the names of the folders above it.
    /// </summary>
    public static List<SearchHit> Search(List<ConnectionItem> items, string query)
    {
        var text = query.Trim();
        var hits = new List<SearchHit>();
        if (text.Length == 0)
        {
            return hits;
        }

        void Walk(IEnumerable<ConnectionItem> list, List<string> folders)
        {
            foreach (ConnectionItem item in list)
            {
                if (item.IsFolder)
                {
                    // Each folder level copies the list of folder names, so every hit keeps its
                    // own list of ancestors.
                    Walk(item.Children ?? new List<ConnectionItem>(),
                        new List<string>(folders) { item.Name });
                }
                else if (Hits(item.Name) || Hits(item.Host))
                {
                    hits.Add(new SearchHit(item.Id, item.Name, item.Host, folders));
                }
            }

            bool Hits(string value)
                => Fold(value).Contains(Fold(text), StringComparison.Ordinal);
        }

        Walk(items, new List<string>());
        return hits;
    }
}
