/*
 * Tests that tree edits made through the connection store reach the saved file and can be undone
 * and redone, passwords included. Also covers credentials inherited through parent folders, and
 * search and sorting that use natural, Turkish-aware ordering. Each test gets a fresh TestFolder
 * and store and calls LoadAtLaunch before making any edits. Tests that use passwords first create
 * a vault with CreateVault.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class TreeEditingTests
{
    /// <summary>
    /// Names flattens a list of items to their names, so whole orderings can be compared in one
    /// assertion.
    /// </summary>
    private static string[] Names(IEnumerable<ConnectionItem> items) => [.. items.Select(i => i.Name)];

    [Fact]
    public void TreeEditsReachTheFileAndUndoRedoThem()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        var servers = store.Create(ConnectionItem.Folder("Servers"), null);
        var web = store.Create(new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web" }, servers);
        // The parent given here is web, a connection, yet "db 10" lands in Servers right after
        // web. A connection passed as the parent places the new item beside it in its folder.
        var db = store.Create(new ConnectionItem("db 10", ConnectionProtocol.Ssh) { Host = "db" }, web);
        var db2 = store.Create(new ConnectionItem("db 9", ConnectionProtocol.Ssh) { Host = "db" }, servers);
        Assert.Equal(["web", "db 10", "db 9"], Names(store.Item(servers)!.Children));

        store.Rename(web, "  www  ");
        var edited = store.Item(db)!.Clone();
        edited.Port = 2222;
        edited.Ssh = edited.Ssh with { JumpHost = "bastion" };
        store.UpdateProperties(edited);
        // The rename trimmed the spaces to "www". Natural order puts "db 9" before "db 10" by
        // number, and Sort returns true because the order changed.
        Assert.True(store.Sort(servers, recursive: false));
        Assert.Equal(["db 9", "db 10", "www"], Names(store.Item(servers)!.Children));
        Assert.True(store.Move(db2, null));
        // Many items move in tree order, not in the order they were picked.
        Assert.True(store.MoveMany([web, db], null, 0));
        Assert.Equal(["db 10", "www", "Servers", "db 9"], Names(store.Items));
        store.SetColor(servers, ItemColor.Red);
        store.SetIcon(servers, ItemIcon.Terminal);
        // A duplicate gets " (copy)" added to its name and is placed right after the original, as
        // the saved order below shows.
        var copy = store.Duplicate(web)!.Value;
        Assert.Equal("www (copy)", store.Item(copy)!.Name);
        store.Copy([db]);
        // Pasting gives the item a new id but keeps its name, and one id is returned per copied
        // item.
        var pasted = Assert.Single(store.Paste(servers));
        Assert.Equal("db 10", store.Item(pasted)!.Name);
        store.SetExpanded(servers, false);
        // Folders are left out of a bulk edit.
        Assert.Equal(3, store.BulkUpdate([web, db, db2, servers], new BulkChange(Username: "ops")));
        store.SaveNow();

        var saved = ConnectionFile.Read(store.FilePath).Items;
        // Reading the file back, rather than the store, proves each edit was written by SaveNow.
        Assert.Equal(["db 10", "www", "www (copy)", "Servers", "db 9"], Names(saved));
        Assert.Equal(2222, saved[0].Port);
        Assert.Equal("bastion", saved[0].Ssh.JumpHost);
        Assert.Equal(["db 10"], Names(saved[3].Children));
        Assert.False(saved[3].IsExpanded);
        Assert.Equal(ItemColor.Red, saved[3].Color);
        Assert.Equal(ItemIcon.Terminal, saved[3].Icon);
        // The pasted item is left out. The duplicate was not in the bulk edit, so its user name
        // stays empty while the others read "ops".
        Assert.Equal(["ops", "ops", "", "ops"], ConnectionTree.AllConnections(saved).Where(c => c.Id != pasted).Select(c => c.Username));

        // Deleting a folder removes what it holds as well, so the pasted item is gone too.
        store.Delete(servers);
        Assert.Null(store.Item(pasted));
        // Undo returns the id of the item it put back, and the folder's contents come back with
        // it.
        Assert.Equal(servers, store.Undo());
        Assert.NotNull(store.Item(pasted));
        store.Redo();
        Assert.Null(store.Item(servers));
        while (store.CanUndo) store.Undo();
        Assert.Empty(store.Items);
    }

    [Fact]
    public void UndoAndRedoCarryPasswords()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("master", remember: false);
        var id = store.Create(new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web" }, null);
        store.SetPassword("s3cret", id);
        // The duplicate gets the original's password as well as its fields.
        var copy = store.Duplicate(id)!.Value;
        Assert.Equal("s3cret", store.Password(copy));
        // The save happens before the delete because a delete waits for a saved file.
        store.SaveNow();

        store.Delete(id);
        Assert.Null(store.Password(id));
        store.Undo();
        Assert.Equal("s3cret", store.Password(id));
        // The second undo reverses the duplicate, and its password goes with it.
        store.Undo();
        Assert.Null(store.Item(copy));
        Assert.Null(store.Password(copy));
        store.Redo();
        Assert.Equal("s3cret", store.Password(copy));

        // Locking the vault drops the history: its steps hold passwords the locked vault cannot take.
        store.LockVault();
        Assert.False(store.CanUndo);
    }

    [Fact]
    public void DeleteWaitsForASavedFileAndAnUnlockedVault()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("master", remember: false);
        // The item is saved, then the vault is locked, so the only thing blocking the delete is
        // the lock.
        var id = store.Create(new ConnectionItem("web"), null);
        store.SaveNow();
        store.LockVault();

        // The delete is refused while the vault is locked: the item stays and LastError names the
        // reason.
        store.Delete(id);
        Assert.NotNull(store.Item(id));
        Assert.Equal(CoreStrings.VaultLocked, store.LastError);

        store.UnlockVault("master", remember: false);
        store.Rename(id, "renamed");
        // The rename is an unsaved edit, and the delete saves it first before going ahead.
        store.Delete(id);
        // The rename was saved first, so the delete went ahead.
        Assert.Null(store.Item(id));
        // The delete was recorded as an undoable step, so Undo has an item to return.
        Assert.False(store.Undo() is null);
    }

    [Fact]
    public void CredentialsResolveThroughInheritance()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("master", remember: false);
        // The chain is Root, then Team, then web. Web inherits all three credentials, and Team has
        // its own user and password but inherits the domain.
        var root = store.Create(ConnectionItem.Folder("Root"), null);
        var team = store.Create(ConnectionItem.Folder("Team"), root);
        var web = store.Create(new ConnectionItem("web", ConnectionProtocol.Ssh)
            { Host = "web", InheritUsername = true, InheritDomain = true, InheritPassword = true }, team);
        store.UpdateProperties(WithCredentials(store.Item(root)!, "admin", "CORP", inheritAll: false));
        store.UpdateProperties(WithCredentials(store.Item(team)!, "team", "", inheritAll: false, inheritDomain: true));
        store.SetPassword("root-pw", root);
        store.SetPassword("team-pw", team);

        // The user and password stop at Team, the nearest folder that holds its own, while the
        // domain goes on up to Root's "CORP".
        Assert.Equal(new ResolvedCredentials("team", "CORP", "team-pw"), store.Credentials(web));
        Assert.Equal(team, store.PasswordSource(web));
        var own = store.Item(web)!.Clone();
        own.InheritPassword = false;
        store.UpdateProperties(own);
        // With inheritance off, web has no password of its own and resolves to an empty string. An
        // unknown id resolves to ResolvedCredentials.Empty.
        Assert.Equal("", store.Credentials(web).Password);
        Assert.Equal(ResolvedCredentials.Empty, store.Credentials(Guid.NewGuid()));
    }

    /// <summary>
    /// Edits a clone and returns it, since UpdateProperties takes a whole item. inheritDomain lets
    /// only the domain be inherited when inheritAll is false.
    /// </summary>
    private static ConnectionItem WithCredentials(ConnectionItem item, string user, string domain, bool inheritAll, bool inheritDomain = false)
    {
        var copy = item.Clone();
        copy.Username = user;
        copy.Domain = domain;
        copy.InheritUsername = inheritAll;
        copy.InheritDomain = inheritAll || inheritDomain;
        copy.InheritPassword = inheritAll;
        return copy;
    }

    [Fact]
    public void SearchFindsByNameAndHostInNaturalOrder()
    {
        List<ConnectionItem> items =
        [
            ConnectionItem.Folder("Sites", [new ConnectionItem("İzmir") { Host = "n10.example" }, new ConnectionItem("node 9") { Host = "n9.example" }]),
            new ConnectionItem("other") { Host = "izmir-gw" },
        ];

        // Folders are not hits, and İ folds to i.
        Assert.Equal(["İzmir", "other"], ConnectionTree.Search(items, "IZMIR").Select(h => h.Name));
        Assert.Empty(ConnectionTree.Search(items, "Sites"));
        var n9 = Assert.Single(ConnectionTree.Search(items, "n9.example"));
        // A hit inside a folder reports the names of the folders that hold it.
        Assert.Equal(["Sites"], n9.FolderPath);
        Assert.True(NaturalTurkishComparer.Instance.Compare("node 9", "node 10") < 0);
        // Dotless ı sorts before i, as in the Turkish alphabet.
        Assert.True(NaturalTurkishComparer.Instance.Compare("ı", "i") < 0);
        // The folder's children are already in order, so Sort changes nothing and returns false.
        Assert.True(ConnectionTree.Sort(items, items[0].Id, recursive: false) is false);
    }
}
