namespace MRemoteWin.Updates;

/// <summary>Where updates come from, and whether this copy looks for them.</summary>
public static class UpdatePolicy
{
    public const string DefaultSource = "https://mremotefg.example/releases";

    /// <summary>MRM_UPDATE_URL when set, else the default feed.</summary>
    public static string Source(string? overrideUrl) =>
        string.IsNullOrWhiteSpace(overrideUrl) ? DefaultSource : overrideUrl.Trim();

    /// <summary>
    /// Only an installed copy can update itself; a test store never checks unless a feed was named
    /// for it.
    /// </summary>
    public static bool ShouldCheck(bool installed, bool isTestStore, string? overrideUrl) =>
        installed && (!isTestStore || !string.IsNullOrWhiteSpace(overrideUrl));
}
