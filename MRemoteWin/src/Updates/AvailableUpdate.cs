namespace MRemoteWin.Updates;

/// <summary>A newer version the feed offers.</summary>
public sealed record AvailableUpdate(string Version, string? Notes);
