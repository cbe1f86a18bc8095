/*
 * Checks the one-time move from the folder named AppInfo.LegacyName to the one named AppInfo.Name.
 * Run copies the old files across, leaves a file already in the new folder untouched, and rewrites
 * connection paths that point into the old folder so they name the copies. A second Run returns
 * false and does not recreate a deleted connections file, so the move never repeats.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class LegacyImportTests
{
    [Fact]
    public void LegacyFolderIsCopiedOnceWithItsPathsMoved()
    {
        using var folder = new TestFolder();
        var oldDir = Path.Combine(folder.Path, AppInfo.LegacyName);
        var newDir = Path.Combine(folder.Path, AppInfo.Name);
        Directory.CreateDirectory(oldDir);
        var key = Path.Combine(oldDir, "keys", "id_ed25519");
        Directory.CreateDirectory(Path.GetDirectoryName(key)!);
        File.WriteAllText(key, "key");
        // The identity file lies in a subfolder of the old folder, so its path must be rewritten
        // during the move.
        var item = new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web", Ssh = new SshSettings { IdentityFile = key } };
        File.WriteAllBytes(Path.Combine(oldDir, "connections.json"), ConnectionFile.Encode([item], ConnectionFileFormat.Document));
        File.WriteAllText(Path.Combine(oldDir, "settings.json"), """{ "language" : "English" }""");
        Directory.CreateDirectory(newDir);
        File.WriteAllText(Path.Combine(newDir, "settings.json"), """{ "language" : "Turkish" }""");

        Assert.True(LegacyImport.Run(folder.Path));

        using var store = folder.Store();
        store.LoadAtLaunch();
        // The moved path names the file copied from the subfolder.
        Assert.Equal("key", File.ReadAllText(Assert.Single(store.Items).Ssh.IdentityFile));
        Assert.Equal(Path.Combine(newDir, "keys", "id_ed25519"), store.Items[0].Ssh.IdentityFile);
        // A file already in the new folder is kept.
        Assert.Contains("Turkish", File.ReadAllText(Path.Combine(newDir, "settings.json")));

        File.Delete(store.Paths.ConnectionsFile);
        Assert.False(LegacyImport.Run(folder.Path));
        Assert.False(File.Exists(store.Paths.ConnectionsFile));
    }
}
