namespace MRemoteWin.Updates;

/// <summary>
/// What the user chose in the update dialog. Later is ordinal 0, so a dialog closed without a
/// choice asks again next time.
/// </summary>
public enum UpdateChoice { Later, Install, Skip }
