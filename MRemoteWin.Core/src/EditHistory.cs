using System.Linq;

namespace MRemoteWin.Core;

/// <summary>One bulk Connections edit — both snapshots plus the passwords it carried.
/// A value, not a recipe: undo puts back the stored image, so removing a folder brings
/// its children back and no "inverse" has to be derived. The password maps ride along
/// because a rebuilt tree loses its secrets.
/// <para><see cref="MergeKey"/> asks that a step joins the one on top of the stack when
/// both carry the same key — a slider drag is a burst of such steps and must undo as one,
/// while a select → drag → drop is a run of distinct ones and must undo piece by piece.</para></summary>
public sealed record EditStep(List<ConnectionItem> Before, List<ConnectionItem> After,
    IReadOnlyDictionary<Guid, string> PasswordsBefore, IReadOnlyDictionary<Guid, string> PasswordsAfter,
    Guid? Focus, string? MergeKey = null);

/// <summary>The tree an undo or redo puts back: with what the folders held, which password
/// each node had, and the node put back under the caret. Undo/Redo editing must leave the
/// collapsed parts as the user left them, so the runtime expansion is carried from the tree
/// the viewer is showing now into the one coming back.</summary>
public sealed record RestoredEdit(List<ConnectionItem> Items,
    IReadOnlyDictionary<Guid, string> Passwords, Guid? Focus);

/// <summary>Undo and Redo over the Connections tree — pure, so the rule the window follows
/// is stated and tested once. Only completed edits are recorded, so a typing burst that
/// carries one merge key is one step. Capped at <see cref="Limit"/> so snapshots of a large
/// tree do not pile up without end.</summary>
public sealed class EditHistory
{
    /// <summary>The most edits the undo list holds.</summary>
    public const int Limit = 50;

    private readonly List<EditStep> _undo = [];
    private readonly List<EditStep> _redo = [];

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Drop both — nothing before the tree the user is now looking at is theirs
    /// to take back.</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>Count a finished edit (the tree already holds it). Anything that was being
    /// redone is gone for good — a fresh edit on top of undone ones, as every editor does.</summary>
    public void Record(EditStep step)
    {
        _redo.Clear();
        string? key = step.MergeKey;
        // Only a step with a non-null key can merge, and only into the top step with that same
        // key; a null key always stands alone.
        if (key != null && _undo.Count > 0 && _undo[^1].MergeKey == key)
        {
            // The merged step keeps the oldest "before" and takes the newest "after".
            EditStep top = _undo[^1];
            // Entries from the top step overwrite the newer ones, so an id cached in both keeps
            // the password it had before the whole burst.
            Dictionary<Guid, string> passwordsBefore = new(step.PasswordsBefore);
            foreach ((Guid id, string cached) in top.PasswordsBefore)
                passwordsBefore[id] = cached;
            // The reverse of the before-map: the newer step's entries win, so each id ends with
            // its latest password.
            Dictionary<Guid, string> passwordsAfter = new(top.PasswordsAfter);
            foreach ((Guid id, string cached) in step.PasswordsAfter)
                passwordsAfter[id] = cached;
            _undo[^1] = top with
            {
                After = step.After,
                PasswordsBefore = passwordsBefore,
                PasswordsAfter = passwordsAfter,
                Focus = step.Focus ?? top.Focus
            };
            return;
        }
        _undo.Add(step);
        // Over the cap the oldest step is dropped, so at most 50 stay undoable; the redo list has
        // no cap of its own.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
    }

    /// <summary>Step the edit back. When the tree has moved on from what the step left
    /// behind, both lists are cleared and the step fails.</summary>
    public RestoredEdit Undo(List<ConnectionItem> current, Action<IReadOnlyDictionary<Guid, string>> applyPasswords)
        => Step(_undo, _redo, current, applyPasswords,
                s => s.After, s => s.Before, s => s.PasswordsBefore);

    /// <summary>The mirror image of <see cref="Undo"/> — the edit an undo put back, again.</summary>
    public RestoredEdit Redo(List<ConnectionItem> current, Action<IReadOnlyDictionary<Guid, string>> applyPasswords)
        => Step(_redo, _undo, current, applyPasswords,
                s => s.Before, s => s.After, s => s.PasswordsAfter);

    /// <summary>
    /// Undo and Redo share this body; the selectors decide which snapshot the tree must match now,
    /// which one comes back and which passwords go with it.
    /// </summary>
    private RestoredEdit Step(List<EditStep> from, List<EditStep> to, List<ConnectionItem> current,
        Action<IReadOnlyDictionary<Guid, string>> applyPasswords,
        Func<EditStep, List<ConnectionItem>> expected,
        Func<EditStep, List<ConnectionItem>> target,
        Func<EditStep, IReadOnlyDictionary<Guid, string>> passwords)
    {
        if (from.Count == 0) throw new InvalidOperationException(CoreStrings.UndoUnavailable);
        EditStep step = from[^1];
        // The tree no longer holds what this step left behind: stepping would silently
        // throw the later changes away, so the history is dropped instead.
        if (!SameContent(current, expected(step))) { Clear(); throw new InvalidOperationException(CoreStrings.UndoUnavailable); }

        // Passwords are applied before either list changes. If applyPasswords throws, the step
        // stays where it was and can be tried again.
        applyPasswords(passwords(step));
        from.RemoveAt(from.Count - 1);
        to.Add(step);
        // The snapshot comes back as a copy, so later edits to the returned tree never reach the
        // stored step.
        return new RestoredEdit(KeepingExpansion(target(step), current),
            passwords(step), step.Focus);
    }

    /// <summary>Every node's openness is a runtime property, never part of the saved file —
    /// so a snapshot taken when a node was open says nothing about the tree the user left,
    /// and putting it back would unfold their collapsed work. The restored rows keep the
    /// expansion the current ones hold, wherever they hold it.</summary>
    public static List<ConnectionItem> KeepingExpansion(List<ConnectionItem> target, List<ConnectionItem> current)
    {
        Dictionary<Guid, bool> open = [];
        void Collect(IEnumerable<ConnectionItem> list)
        {
            foreach (ConnectionItem c in list)
            {
                // Keyed by id, so a node that has moved to another folder keeps its openness too.
                // A node with no match in the current tree keeps the flag its snapshot held.
                open[c.Id] = c.IsExpanded;
                Collect(c.Children ?? []);
            }
        }
        void Apply(IEnumerable<ConnectionItem> list)
        {
            foreach (ConnectionItem c in list)
            {
                if (open.TryGetValue(c.Id, out bool e)) c.IsExpanded = e;
                Apply(c.Children ?? []);
            }
        }
        Collect(current);
        // Only the copy is changed; the stored snapshot keeps its own flags.
        List<ConnectionItem> restored = Snapshot(target);
        Apply(restored);
        return restored;
    }

    /// <summary>Deep copy of a tree — a snapshot must not see later mutations of the live one.</summary>
    public static List<ConnectionItem> Snapshot(IEnumerable<ConnectionItem> items)
        => items.Select(i => i.Clone()).ToList();

    /// <summary>Same tree, ignoring every node's expansion flag — that is view state, not
    /// edit content, and a collapse must not count as an edit nor survive an undo.</summary>
    public static bool SameContent(List<ConnectionItem> a, List<ConnectionItem> b)
        => a.Count == b.Count && a.Zip(b).All(p => SameNode(p.First, p.Second));

    private static bool SameNode(ConnectionItem a, ConnectionItem b)
    {
        // Every scalar but the children and the expansion flag, compared on clones.
        ConnectionItem ca = a.Clone();
        // The flag is copied from b so ContentEquals cannot fail on expansion alone.
        ca.IsExpanded = b.IsExpanded;
        // Children are cleared on both clones so ContentEquals checks only this node; the children
        // are compared below, with the same rule applied to each level.
        ca.Children = null;
        ConnectionItem cb = b.Clone();
        cb.Children = null;
        if (!ca.ContentEquals(cb)) return false;
        // A null child list and an empty one count as different content.
        if (a.Children is null || b.Children is null) return a.Children is null && b.Children is null;
        return SameContent(a.Children, b.Children);
    }
}
