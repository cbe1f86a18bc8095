using System;
using System.Collections.Generic;

namespace MRemoteWin.Core;

/// <summary>
/// One search result — the UI renders one per match and uses
/// <see cref="FolderPath"/> to disambiguate duplicate names across parents.
/// </summary>
/// <param name="Id">The matching node's ID.</param>
/// <param name="Name">Display name.</param>
/// <param name="Host">The connection's target; empty for containers.</param>
/// <param name="FolderPath">Parent containers from root down, outermost-first,
/// with the item's own name excluded. Empty for anything at the root level.
/// </param>
public sealed record SearchHit(
    Guid Id,
    string Name,
    string Host,
    IReadOnlyList<string> FolderPath);
