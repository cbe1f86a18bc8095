using System.Collections.Generic;
using System.Linq;
using System;

namespace MRemoteWin.Core;

/// <summary>One editable field over a multi-selection: the single shared value, or "mixed" when
/// the selected connections disagree — so the form shows an honest placeholder instead of
/// silently flattening them to one member's value.</summary>
public readonly record struct Shared<T>(bool Mixed, T Value);

/// <summary>
/// What the multi-selection form displays: every common form field, each as a shared value or
/// "mixed".
/// </summary>
public sealed record BulkView(
    Shared<string> Username,
    Shared<string> Domain,
    Shared<int> Port,
    Shared<ConnectionProtocol> Proto,
    Shared<string> Panel,
    Shared<string> Description,
    Shared<bool> InheritUsername,
    Shared<bool> InheritDomain,
    Shared<bool> InheritPassword);

/// <summary>
/// One value per form control, null meaning "leave every selected connection's value alone" —
/// never a blanket overwrite: editing only these fields across a group must not clobber a stored
/// value the user never touched. Title is deliberately absent: it is a per-row identity, not a
/// shared property.
/// </summary>
public sealed record BulkChange(
    string? Username = null,
    string? Domain = null,
    int? Port = null,
    ConnectionProtocol? Proto = null,
    string? Panel = null,
    string? Description = null,
    bool? InheritUsername = null,
    bool? InheritDomain = null,
    bool? InheritPassword = null);

/// <summary>
/// Multi-select bulk editing, built so a bulk edit can't destroy data: <see cref="View"/> shows
/// "mixed" instead of silently picking one member's value, and <see cref="Apply"/> only ever
/// writes a field the user explicitly changed.
/// </summary>
public static class BulkEdit
{
    /// <summary>
    /// The connections a bulk edit targets: every connection in the tree whose id is among
    /// <paramref name="ids"/>.
    /// </summary>
    public static List<ConnectionItem> Connections(List<ConnectionItem> items, IEnumerable<Guid> ids)
    {
        // Duplicate ids collapse, and ids with no matching connection are simply ignored.
        var wanted = ids.ToHashSet();
        // The result follows the order AllConnections yields, not the order of the ids.
        return ConnectionTree.AllConnections(items).Where(c => wanted.Contains(c.Id)).ToList();
    }

    /// <summary>
    /// What the bulk form shows for the chosen connections: each field's shared value, or "mixed".
    /// </summary>
    public static BulkView View(List<ConnectionItem> items, IReadOnlyList<Guid> ids)
    {
        // Since nodes follow tree order, "first" below is the first selected connection in the
        // tree.
        var nodes = Connections(items, ids);

        Shared<T> Shared<T>(Func<ConnectionItem, T> field)
        {
            // An empty selection shows every field as a shared default rather than as mixed.
            if (nodes.Count == 0)
            {
                return new Shared<T>(false, default!);
            }

            T first = field(nodes[0]);
            // The default comparer is used, so strings compare case-sensitively and a null differs
            // from an empty string; both cases show as mixed.
            bool mixed = nodes.Any(n => !EqualityComparer<T>.Default.Equals(field(n), first));
            // When a field is mixed, its Value is only a default and must not be written back as
            // if it were shared.
            return new Shared<T>(mixed, mixed ? default! : first);
        }

        return new BulkView(
            Shared(n => n.Username),
            Shared(n => n.Domain),
            Shared(n => n.Port),
            Shared(n => n.Proto),
            Shared(n => n.Panel),
            Shared(n => n.DescriptionText),
            Shared(n => n.InheritUsername),
            Shared(n => n.InheritDomain),
            Shared(n => n.InheritPassword));
    }

    /// <summary>
    /// Commit <paramref name="change"/> to exactly the chosen connections, touching only the
    /// fields <paramref name="change"/> names. Returns how many connections actually changed.
    /// </summary>
    public static int Apply(List<ConnectionItem> items, IReadOnlyList<Guid> ids, BulkChange change)
    {
        int changed = 0;
        foreach (ConnectionItem node in Connections(items, ids))
        {
            // The change test must ride ContentEquals, not a single field: a bulk edit that only
            // touches the protocol, panel or flags must still count as a change for the caller.
            ConnectionItem before = node.Clone();

            // Only null skips a field. An empty string is a real value and blanks the field on
            // every selected connection.
            if (change.Username is { } u)
            {
                node.Username = u;
            }

            if (change.Domain is { } d)
            {
                node.Domain = d;
            }

            if (change.Port is { } p)
            {
                node.Port = p;
            }

            if (change.Proto is { } proto)
            {
                node.Proto = proto;
            }

            if (change.Panel is { } panel)
            {
                node.Panel = panel;
            }

            if (change.Description is { } desc)
            {
                node.DescriptionText = desc;
            }

            if (change.InheritUsername is { } iu)
            {
                node.InheritUsername = iu;
            }

            if (change.InheritDomain is { } idm)
            {
                node.InheritDomain = idm;
            }

            if (change.InheritPassword is { } ipw)
            {
                node.InheritPassword = ipw;
            }

            // Writing a value a connection already had does not count, so the result can be less
            // than the selection size.
            if (!node.ContentEquals(before))
            {
                changed++;
            }
        }

        // The count covers connections whose content differs from before the edit, not how many
        // were targeted.
        return changed;
    }
}
