using MRemoteWin.Core;

// Builds a small connection file with a vault in the given folder, then opens it again in a
// second store and prints the tree with each connection's resolved credentials.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: MRemoteWin.Example <folder>");
    return 2;
}

var paths = AppPaths.Create(args[0], testStorePath: Path.Combine(args[0], "connections.json"));
const string master = "example master password";

using (var store = new ConnectionStore(paths, new MemoryVaultKeyStore(), ConnectionTrust.InMemory(), action => action(), watchFiles: false))
{
    store.LoadAtLaunch();
    var folder = store.Create(ConnectionItem.Folder("Servers"), null);
    var web = store.Create(new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web.example", Username = "deploy" }, folder);
    if (store.Vault.Exists) store.UnlockVault(master, remember: false);
    else store.CreateVault(master, remember: false);
    store.SetPassword("s3cret", web);
    store.SaveNow();
}

using var reopened = new ConnectionStore(paths, new MemoryVaultKeyStore(), ConnectionTrust.InMemory(), action => action(), watchFiles: false);
reopened.LoadAtLaunch();
reopened.UnlockVault(master, remember: false);
foreach (var row in ConnectionTree.VisibleRows(reopened.Items))
{
    var indent = new string(' ', row.Depth * 2);
    if (row.Item.IsFolder)
    {
        Console.WriteLine($"{indent}{row.Item.Name}/");
        continue;
    }
    var credentials = reopened.Credentials(row.Item.Id);
    Console.WriteLine($"{indent}{row.Item.Name} {ConnectionProtocols.Wire(row.Item.Proto)}://{row.Item.Host}:{row.Item.Port} user={credentials.Username} password={credentials.Password}");
}
return 0;
