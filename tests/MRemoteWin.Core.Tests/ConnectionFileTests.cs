using System.Text;
using System.Text.Json;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class ConnectionFileTests
{
    private static List<ConnectionItem> Tree() =>
    [
        ConnectionItem.Folder("Servers",
        [
            new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web.example", Username = "deploy", Ssh = new SshSettings { JumpHost = "bastion" } },
            new ConnectionItem("desk", ConnectionProtocol.Rdp) { Host = "desk.example", Rdp = new RdpSettings { Resolution = RdpResolution.Fullscreen } },
        ]),
        new ConnectionItem("switch", ConnectionProtocol.Telnet) { Host = "10.0.0.2" },
    ];

    private static string Text(IEnumerable<ConnectionItem> items) =>
        Encoding.UTF8.GetString(ConnectionFile.Encode(items, ConnectionFileFormat.LegacyArray));

    private static JsonValueKind RootKind(string path) => JsonDocument.Parse(File.ReadAllBytes(path)).RootElement.ValueKind;

    [Fact]
    public void TreeSavedAndLoadedInBothFormats()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        Assert.True(store.LoadAtLaunch());
        foreach (var item in Tree())
            store.Edit(items => items.Add(item));
        store.SaveNow();
        // A default file that did not exist starts as a bare array.
        Assert.Equal(JsonValueKind.Array, RootKind(store.FilePath));

        using (var again = folder.Store())
        {
            again.LoadAtLaunch();
            Assert.Equal(Text(store.Items), Text(again.Items));
        }

        var other = folder.File("other.json");
        Assert.True(store.SaveAs(other));
        Assert.Equal(JsonValueKind.Object, RootKind(other));
        using var document = folder.Store();
        Assert.True(document.LoadAtLaunch(other));
        Assert.Equal(["Servers", "switch"], document.Items.Select(i => i.Name));
        Assert.Equal(RdpResolution.Fullscreen, document.Items[0].Children[1].Rdp.Resolution);
        Assert.Equal("bastion", document.Items[0].Children[0].Ssh.JumpHost);
        // Save As gives the copy fresh ids, and the store goes on with the copy.
        Assert.NotEqual(ConnectionFile.Read(store.Paths.ConnectionsFile).Items[0].Id, document.Items[0].Id);
        Assert.Equal(other, store.FilePath);
    }

    [Fact]
    public void NewFileIsOpenedAndFollowsOutsideEditsWhenSaved()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        var path = folder.File("team.json");

        Assert.True(store.CreateFile(path));
        Assert.Equal(path, store.FilePath);
        Assert.Equal(ConnectionFileFormat.Document, ConnectionFile.Read(path).Format);
        Assert.False(store.CreateFile(path));
        store.Create(new ConnectionItem("mine"), null);
        store.FlushPendingSave();
        File.WriteAllBytes(path, ConnectionFile.Encode([new ConnectionItem("theirs")], ConnectionFileFormat.Document));
        store.CheckForExternalChange();
        Assert.Equal(["theirs"], store.Items.Select(i => i.Name));
        Assert.True(store.Open(store.Paths.ConnectionsFile));
        Assert.True(store.IsDefaultFile);
    }

    [Fact]
    public void NewerVersionIsRefusedWithItsReason()
    {
        using var folder = new TestFolder();
        var path = folder.File("future.json");
        File.WriteAllText(path, """{ "format" : "mRemoteFG.Connections", "version" : 99, "items" : [] }""");
        using var store = folder.Store();
        store.LoadAtLaunch();

        Assert.False(store.Open(path));
        Assert.Contains(CoreStrings.NewerVersion, store.LastError);
        Assert.True(store.IsDefaultFile);
        var ex = Assert.Throws<ConnectionFileException>(() => ConnectionFile.Read(path));
        Assert.Equal(ConnectionFileErrorKind.NewerVersion, ex.Kind);
    }

    [Theory]
    [InlineData("""{ "name" : "not a connection file" }""", ConnectionFileErrorKind.NotAConnectionFile)]
    [InlineData("""[ { "name" : "no id" } ]""", ConnectionFileErrorKind.Unreadable)]
    [InlineData("""{ "format" : "mRemoteFG.Connections", "version" : 1 }""", ConnectionFileErrorKind.Unreadable)]
    [InlineData("[ {", ConnectionFileErrorKind.Unreadable)]
    public void MalformedFilesAreRefusedByKind(string text, ConnectionFileErrorKind kind)
    {
        var ex = Assert.Throws<ConnectionFileException>(() => ConnectionFile.Decode(Encoding.UTF8.GetBytes(text)));
        Assert.Equal(kind, ex.Kind);
    }

    [Fact]
    public void BrokenDefaultFileIsMovedAsideAtLaunch()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        Directory.CreateDirectory(store.Paths.DataDirectory);
        File.WriteAllText(store.Paths.ConnectionsFile, "{ broken");

        Assert.True(store.LoadAtLaunch());

        Assert.Empty(store.Items);
        Assert.Equal("{ broken", File.ReadAllText(store.Paths.ConnectionsFile + ".broken"));
        Assert.False(File.Exists(store.Paths.ConnectionsFile));
        Assert.NotNull(store.LastError);
    }

    [Fact]
    public void OutsideEditIsAConflictResolvedByReloadOrOverwrite()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.Create(new ConnectionItem("ours", ConnectionProtocol.Ssh) { Host = "a" }, null);
        store.SaveNow();
        var path = store.FilePath;
        var conflicts = 0;
        store.ConflictRaised += () => conflicts++;

        void EditBothSides(string ours, string theirs)
        {
            store.Create(new ConnectionItem(ours, ConnectionProtocol.Ssh) { Host = "b" }, null);
            File.WriteAllBytes(path, ConnectionFile.Encode([new ConnectionItem(theirs, ConnectionProtocol.Ssh)], ConnectionFileFormat.LegacyArray));
            store.CheckForExternalChange();
        }

        EditBothSides("mine", "theirs");
        Assert.True(store.Conflict);
        Assert.Equal(1, conflicts);
        var mine = Text(store.Items);
        store.ResolveConflictReload();
        Assert.False(store.Conflict);
        Assert.Equal(["theirs"], store.Items.Select(i => i.Name));
        Assert.Contains(store.Backups.List(path), v => Encoding.UTF8.GetString(store.Backups.Read(path, v.Id)) == mine);

        EditBothSides("mine again", "theirs again");
        Assert.True(store.Conflict);
        mine = Text(store.Items);
        store.ResolveConflictOverwrite();
        Assert.False(store.Conflict);
        Assert.False(store.HasUnsavedChanges);
        Assert.Equal(mine, File.ReadAllText(path));
        Assert.Contains(store.Backups.List(path), v => Encoding.UTF8.GetString(store.Backups.Read(path, v.Id)) == mine);
    }

    [Fact]
    public void SaveWhileAnotherWriterHoldsTheLockIsRetried()
    {
        using var folder = new TestFolder();
        using var store = folder.Store(saveDelayMs: 50);
        store.LoadAtLaunch();
        Directory.CreateDirectory(store.Paths.DataDirectory);
        var lockPath = SharedFileWrite.LockPath(store.FilePath);
        File.WriteAllText(lockPath, "");

        store.Create(new ConnectionItem("kept") { Host = "h" }, null);
        store.FlushPendingSave();
        Assert.True(store.HasUnsavedChanges);
        Assert.False(store.Conflict);
        Assert.False(File.Exists(store.FilePath));

        File.Delete(lockPath);
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!File.Exists(store.FilePath) && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        Assert.Equal(["kept"], ConnectionFile.Read(store.FilePath).Items.Select(i => i.Name));
    }

    [Fact]
    public void EditReachesTheFileWithoutAnExplicitSave()
    {
        using var folder = new TestFolder();
        var gate = new object();
        using var store = folder.Store(saveDelayMs: 50, post: action => { lock (gate) action(); });
        lock (gate)
        {
            store.LoadAtLaunch();
            store.Create(new ConnectionItem("saved"), null);
        }

        // The file is written whole by a rename, so once it is there it is complete.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(store.FilePath), TimeSpan.FromSeconds(15)));
        Assert.Equal(["saved"], ConnectionFile.Read(store.FilePath).Items.Select(i => i.Name));
    }

    [Fact]
    public void OutsideChangeIsLoadedWithoutAnExplicitCheck()
    {
        using var folder = new TestFolder();
        var gate = new object();
        using var store = folder.Store(watchFiles: true, post: action => { lock (gate) action(); });
        Directory.CreateDirectory(store.Paths.DataDirectory);
        File.WriteAllBytes(store.FilePath, ConnectionFile.Encode([new ConnectionItem("mine")], ConnectionFileFormat.Document));
        lock (gate) store.LoadAtLaunch();

        // Another program replaces the file whole, as a careful writer does.
        var written = folder.File("theirs.json");
        File.WriteAllBytes(written, ConnectionFile.Encode([new ConnectionItem("theirs")], ConnectionFileFormat.Document));
        File.Move(written, store.FilePath, overwrite: true);

        Assert.True(SpinWait.SpinUntil(() => { lock (gate) return store.Items.Select(i => i.Name).SequenceEqual(["theirs"]); }, TimeSpan.FromSeconds(15)));
    }

    [Fact]
    public void WriteWithAnExpectationRefusesAnotherRevision()
    {
        using var folder = new TestFolder();
        var path = folder.File("c.json");
        var backups = new VersionedBackups(folder.File("backups"));
        var first = ConnectionFile.Write([], ConnectionFileFormat.Document, path, backups, new FileRevisionExpectation(null!));
        Assert.Equal(first, ConnectionFileFingerprint.Of(path));

        // A null fingerprint expects no file at all.
        var ex = Assert.Throws<SharedFileWriteException>(() =>
            ConnectionFile.Write(Tree(), ConnectionFileFormat.Document, path, backups, new FileRevisionExpectation(null!)));
        Assert.Equal(SharedFileWriteErrorKind.Changed, ex.Kind);
        Assert.Empty(ConnectionFile.Read(path).Items);
        Assert.Null(ConnectionFileFingerprint.Of(folder.File("missing.json")));
    }
}
