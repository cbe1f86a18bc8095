namespace MRemoteWin.Core;

/// <summary>
/// Tri-state outcome of probing a dependency.
/// </summary>
public enum ComponentState
{
    /// <summary>
    /// Available is ordinal 0, so a default-initialized ComponentState reads as Available.
    /// </summary>
    Available,
    Missing,
    Failed,
}
