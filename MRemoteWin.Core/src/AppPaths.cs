/*
 * Works out where the app keeps its data. Every companion file path is built from DataDirectory,
 * so a test store puts them all beside the given connections file.
 */
namespace MRemoteWin.Core;

public sealed record AppPaths(string DataDirectory, string ConnectionsFile, bool IsTestStore)
{
    public string ExternalToolsPath => Path.Combine(DataDirectory, "external-tools.json");

    public string VaultPath => Path.Combine(DataDirectory, "passwords.vault");

    public string VaultKeyPath => Path.Combine(DataDirectory, "vault.key");

    public string TrustPath => Path.Combine(DataDirectory, "trust.json");

    public string ExternalAppApprovalsPath => Path.Combine(DataDirectory, "external-app-approvals.json");

    public string WindowPath => Path.Combine(DataDirectory, "window.json");

    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public string LogsDirectory => Path.Combine(DataDirectory, "Logs");

    public string CrashLogPath => Path.Combine(DataDirectory, "crash.log");

    public static AppPaths Create(string appData, string? testStorePath)
    {
        if (!string.IsNullOrEmpty(testStorePath))
        {
            // Made absolute first so that a bare name such as store.json still yields a directory,
            // the current one, for its sibling files.
            var fullPath = Path.GetFullPath(testStorePath);
            return new AppPaths(Path.GetDirectoryName(fullPath)!, fullPath, true);
        }

        // Otherwise data lives under appData in a folder named after AppInfo.Name, not LegacyName.
        var directory = Path.Combine(appData, AppInfo.Name);
        return new AppPaths(directory, Path.Combine(directory, "connections.json"), false);
    }
}
