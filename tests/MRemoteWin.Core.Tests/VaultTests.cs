/*
 * Tests the password vault and backups through the store. Covers creating, remembering, unlocking,
 * locking, re-keying, quarantining and resetting the vault, then making and restoring backups of
 * the connection file and the vault. Several stores are opened one after another over the same
 * TestFolder, so vault, key and file state carry over between them. Restores are checked to refuse
 * a file changed from outside, a damaged backup and unsaved edits, and to leave everything
 * unchanged when they refuse.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class VaultTests
{
    [Fact]
    public void VaultLifecycleThroughTheStore()
    {
        using var folder = new TestFolder();
        Guid id;
        using (var store = folder.Store())
        {
            store.LoadAtLaunch();
            // With remember set to true the key is stored in folder.Keys, so a later store can
            // unlock without the master password.
            store.CreateVault("first", remember: true);
            id = store.Create(new ConnectionItem("web"), null);
            store.SetPassword("pw", id);
            Assert.NotNull(folder.Keys.Load());
            store.SaveNow();
        }

        using (var store = folder.Store())
        {
            store.LoadAtLaunch();
            Assert.True(store.Vault.Exists);
            // A new store finds the vault but starts locked until a key or password unlocks it.
            Assert.False(store.VaultUnlocked);
            Assert.True(store.UnlockWithRememberedKey());
            Assert.Equal("pw", store.Password(id));

            // Changing the password with remember set to false deletes the stored key, so the
            // remembered unlock now fails.
            store.ChangeMasterPassword("second", remember: false);
            Assert.Null(folder.Keys.Load());
            store.LockVault();
            Assert.Null(store.Password(id));
            Assert.False(store.UnlockWithRememberedKey());
            // The old password no longer opens the re-keyed vault and throws WrongPassword.
            var wrong = Assert.Throws<PasswordVaultException>(() => store.UnlockVault("first", remember: false));
            Assert.Equal(VaultError.WrongPassword, wrong.Error);
            store.UnlockVault("second", remember: true);
            Assert.Equal("pw", store.Password(id));
            // An explicit lock keeps the remembered key from unlocking again.
            store.LockVault();
            Assert.False(store.UnlockWithRememberedKey());
        }

        using (var store = folder.Store())
        {
            store.LoadAtLaunch();
            File.WriteAllText(store.Paths.VaultPath, "not a vault");
            // Bytes that are not a vault throw Corrupt rather than WrongPassword, so the caller
            // can offer to move the file aside.
            var corrupt = Assert.Throws<PasswordVaultException>(() => store.UnlockVault("second", remember: false));
            Assert.Equal(VaultError.Corrupt, corrupt.Error);
            // The damaged file is renamed with a ".corrupt" ending and its contents kept, which
            // frees the path for a new vault.
            store.MoveAsideCorruptVault();
            Assert.False(store.Vault.Exists);
            Assert.Equal("not a vault", File.ReadAllText(store.Paths.VaultPath + ".corrupt"));

            store.CreateVault("third", remember: false);
            // ResetVault removes the vault file and leaves the store locked.
            store.ResetVault();
            Assert.False(store.Vault.Exists);
            Assert.False(store.VaultUnlocked);
        }
    }

    [Fact]
    public void BackupsRestoreTheConnectionsAndTheVault()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("master", remember: false);
        var id = store.Create(new ConnectionItem("before"), null);
        store.SetPassword("old", id);
        store.SaveNow();
        // A connections backup and a vault backup are taken of the saved state before the edits
        // below.
        var connections = store.CreateBackup(vault: false);
        var vault = store.CreateBackup(vault: true);

        store.Rename(id, "after");
        store.SetPassword("new", id);
        store.SaveNow();
        Assert.Equal(2, store.Backups.List(store.FilePath).Count);

        // The restore updates both the items in the store and the file on disk.
        store.RestoreConnections(connections.Id);
        Assert.Equal("before", store.Item(id)!.Name);
        Assert.Equal("before", ConnectionFile.Read(store.FilePath).Items[0].Name);
        store.LockVault();
        // The vault backup opens only with the master password it was made under, and a wrong one
        // throws.
        Assert.Throws<PasswordVaultException>(() => store.RestoreVault(vault.Id, "wrong"));
        store.RestoreVault(vault.Id, "master");
        Assert.True(store.VaultUnlocked);
        Assert.Equal("old", store.Password(id));

        // A file changed from outside since it was loaded is not restored over.
        File.WriteAllBytes(store.FilePath, ConnectionFile.Encode([], ConnectionFileFormat.LegacyArray));
        Assert.Equal(CoreStrings.RecoveryChanged, Assert.Throws<InvalidOperationException>(() => store.RestoreConnections(connections.Id)).Message);

        // A damaged backup is refused and nothing changes.
        var path = Path.Combine(Directory.GetDirectories(Path.Combine(store.Paths.DataDirectory, "Recovery"))
            .Single(d => File.Exists(Path.Combine(d, connections.Id))), connections.Id);
        File.AppendAllText(path, " ");
        // A single appended space makes the backup fail its check, so restoring throws and the
        // store keeps its items.
        Assert.Throws<IOException>(() => store.RestoreConnections(connections.Id));
        Assert.Equal("before", store.Item(id)!.Name);
    }

    [Fact]
    public void RestoreWithUnsavedEditsIsRefused()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.Create(new ConnectionItem("a"), null);
        store.SaveNow();
        var backup = store.CreateBackup(vault: false);
        store.Create(new ConnectionItem("b"), null);
        // Another writer holds the file, so the pending edit cannot be saved before the restore.
        File.WriteAllText(SharedFileWrite.LockPath(store.FilePath), "");

        var ex = Assert.Throws<InvalidOperationException>(() => store.RestoreConnections(backup.Id));
        Assert.Equal(CoreStrings.RecoveryNeedsSave, ex.Message);
        // Both items are still held, so the unsaved edit was not lost.
        Assert.Equal(["a", "b"], store.Items.Select(i => i.Name));
    }
}
