/*
 * Covers moving connections into and out of the store: exporting a subtree to a document file,
 * importing a file whose ids clash with the tree, reading confCons XML in each of its cipher
 * forms, and importing plus password refresh through the store. Legacy builds the older AES-CBC
 * value form so the importer can be fed such ciphertext. Nodes and Document assemble the XML
 * around whichever encryption function a test passes in. Each store is loaded with LoadAtLaunch
 * and given a vault before passwords are set.
 */
using System.Security.Cryptography;
using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class ImportExportTests
{
    [Fact]
    public void ImportFileAndExportKeepIdsApartAndCarryPasswords()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("master", remember: false);
        var servers = store.Create(ConnectionItem.Folder("Servers"), null);
        var web = store.Create(new ConnectionItem("web", ConnectionProtocol.Ssh) { Host = "web" }, servers);
        store.SetPassword("pw", web);

        var exported = folder.File("export.json");
        // Export writes the folder and its children. The copy in the file has new ids, and the
        // store answers the password under the copy's new id too.
        Assert.True(store.Export(servers, exported));
        var written = ConnectionFile.Read(exported);
        Assert.Equal(ConnectionFileFormat.Document, written.Format);
        var copy = Assert.Single(written.Items).Children.Single();
        Assert.NotEqual(web, copy.Id);
        Assert.Equal("pw", store.Password(copy.Id));

        // Importing a file whose ids are already in the tree gives them new ones.
        var same = folder.File("same.json");
        // This writes the whole tree in the legacy array format, so every id in the file already
        // exists in the store.
        File.WriteAllBytes(same, ConnectionFile.Encode(store.Items, ConnectionFileFormat.LegacyArray));
        // ImportFile returns the id of a new folder named after the file without its extension.
        // The count is 2 existing items, plus that folder, plus 2 re-identified copies, which
        // makes 5.
        var imported = store.ImportFile(same)!.Value;
        Assert.Equal("same", store.Item(imported)!.Name);
        var ids = ConnectionTree.AllIds(store.Items);
        Assert.Equal(5, ids.Count);

        // Content that is not JSON gives null, and LastError begins with the file name.
        File.WriteAllText(same, "no json");
        Assert.Null(store.ImportFile(same));
        Assert.StartsWith("same.json", store.LastError);
    }

    private const string Master = "correct horse";

    /// <summary>
    /// The key is the MD5 hash of the password's UTF-8 bytes. A random 16-byte IV is placed before
    /// the CBC ciphertext with PKCS7 padding, and the whole is returned as base64.
    /// </summary>
    private static string Legacy(string text, string password)
    {
        using var aes = Aes.Create();
        aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(password));
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7)]);
    }

    /// <summary>
    /// Office is a collapsed container with a password. Under it are an RDP item that inherits the
    /// password, an SSH item with its own password, and an ICA item. encrypt is applied to each
    /// password attribute.
    /// </summary>
    private static string Nodes(Func<string, string> encrypt) =>
        $"""
        <Node Name="Office" Type="Container" Expanded="false" Username="corp-user" Password="{encrypt("folder-pw")}">
          <Node Name="desk" Type="Connection" Protocol="RDP" Hostname="desk.example" Port="3390" Resolution="Fullscreen" Colors="Colors16Bit" InheritPassword="true" />
          <Node Name="shell" Type="Connection" Protocol="SSH2" Hostname="shell.example" Password="{encrypt("ssh-pw")}" />
          <Node Name="box" Type="Connection" Protocol="ICA" Hostname="box" />
        </Node>
        """;

    /// <summary>
    /// Document wraps the body in a Connections root element carrying the given extra attributes.
    /// </summary>
    private static byte[] Document(string attributes, string body) =>
        Encoding.UTF8.GetBytes($"""<?xml version="1.0" encoding="utf-8"?><Connections Name="Connections" {attributes}>{body}</Connections>""");

    [Fact]
    public void ConfConsImportReadsEveryCipherAndProtection()
    {
        var importer = new ConfConsImporter();
        // There are three variants. Version 2.5 uses the legacy cipher under the default password.
        // Version 2.6 uses AEAD under a master password, and its Protected attribute holds a fixed
        // text encrypted with that password. The other 2.6 file has full-file encryption, where
        // the whole node list is itself encrypted.
        var legacy = importer.ImportData(Document("""ConfVersion="2.5" """, Nodes(t => Legacy(t, MRNGCrypto.DefaultPassword))));
        var aeadProtected = Document(
            $"""ConfVersion="2.6" EncryptionEngine="AES" KdfIterations="1000" Protected="{MRNGCrypto.EncryptAead("ThisIsProtected", Master, 1000)}" """,
            Nodes(t => MRNGCrypto.EncryptAead(t, Master, 1000)));
        var aead = importer.ImportData(aeadProtected, Master);
        var fullFile = importer.ImportData(Document("""ConfVersion="2.6" KdfIterations="1000" FullFileEncryption="true" """,
            MRNGCrypto.EncryptAead(Nodes(t => MRNGCrypto.EncryptAead(t, MRNGCrypto.DefaultPassword, 1000)), MRNGCrypto.DefaultPassword, 1000)));

        // All three variants decode to the same tree. The ICA item is listed in Skipped as "name
        // (protocol)", Colors16Bit becomes depth 16, Expanded="false" is kept, and passwords are
        // keyed by the new item ids.
        foreach (var result in new[] { legacy, aead, fullFile })
        {
            var office = Assert.Single(result.Items);
            Assert.False(office.IsExpanded);
            Assert.Equal(["desk", "shell"], office.Children.Select(c => c.Name));
            Assert.Equal(2, result.ConnectionCount);
            Assert.Equal(["box (ICA)"], result.Skipped);
            var desk = office.Children[0];
            Assert.Equal((ConnectionProtocol.Rdp, 3390, RdpResolution.Fullscreen, 16), (desk.Proto, desk.Port, desk.Rdp.Resolution, desk.Rdp.ColorDepth));
            Assert.Equal(ConnectionProtocol.Ssh, office.Children[1].Proto);
            Assert.Equal("folder-pw", result.Passwords[office.Id]);
            Assert.Equal("ssh-pw", result.Passwords[office.Children[1].Id]);
        }

        // A protected file gives PasswordRequired without a password and WrongPassword with a
        // wrong one. ConfVersion 3.0 gives UnsupportedVersion, and a DOCTYPE gives InvalidXml.
        Assert.Equal(ConfConsImportErrorKind.PasswordRequired, Assert.Throws<ConfConsImportException>(() => importer.ImportData(aeadProtected)).Kind);
        Assert.Equal(ConfConsImportErrorKind.WrongPassword, Assert.Throws<ConfConsImportException>(() => importer.ImportData(aeadProtected, "wrong")).Kind);
        Assert.Equal(ConfConsImportErrorKind.UnsupportedVersion, Assert.Throws<ConfConsImportException>(() => importer.ImportData(Document("""ConfVersion="3.0" """, ""))).Kind);
        Assert.Equal(ConfConsImportErrorKind.InvalidXml, Assert.Throws<ConfConsImportException>(() => importer.ImportData(Encoding.UTF8.GetBytes("<!DOCTYPE x><x/>"))).Kind);
    }

    [Fact]
    public void ConfConsImportAndPasswordRefreshThroughTheStore()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("vault", remember: false);
        var file = folder.File("confCons.xml");
        File.WriteAllBytes(file, Document("""ConfVersion="2.5" """, Nodes(t => Legacy(t, MRNGCrypto.DefaultPassword))));
        var importer = new ConfConsImporter();

        // ImportConfCons returns the id of a new folder holding the imported tree, which is why
        // Office is its single child.
        var imported = store.ImportConfCons(importer.ImportFile(file), "confCons.xml");
        var office = store.Item(imported)!.Children.Single();
        var shell = office.Children[1];
        Assert.Equal("ssh-pw", store.Password(shell.Id));
        // The inheriting desk gets the folder's password.
        Assert.Equal(new ResolvedCredentials("", "", "folder-pw"), store.Credentials(office.Children[0].Id));

        // The file is rewritten with only the SSH password changed. RefreshPasswords reports at
        // least one update, and the stored password becomes the new value.
        File.WriteAllBytes(file, Document("""ConfVersion="2.5" """, Nodes(t => Legacy(t == "ssh-pw" ? "rotated" : t, MRNGCrypto.DefaultPassword))));
        Assert.True(store.RefreshPasswords(importer.ImportFile(file)) >= 1);
        Assert.Equal("rotated", store.Password(shell.Id));
    }
}
