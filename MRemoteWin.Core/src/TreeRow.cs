namespace MRemoteWin.Core;

/// <summary>
/// One flattened row of the connection tree — what the UI's tree view
/// binds to. The walk is depth-first pre-order, so the rows read top-to-bottom
/// exactly as the tree does; <see cref="Depth"/> is the indent level to
/// indent by and <see cref="HasChildren"/> tells the UI whether a row is
/// collapsible.
/// </summary>
/// <param name="Item">The wrapped node.</param>
/// <param name="Depth">Indent level — 0 for everything at the root.</param>
/// <param name="HasChildren">True for anything with an expander handle;
/// false for connections and empty containers alike.</param>
public sealed record TreeRow(ConnectionItem Item, int Depth, bool HasChildren);
