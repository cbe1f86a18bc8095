/*
 * Tests SessionManager on top of ConnectionStore: approval of risky SSH options remembered through
 * TrustFile, placement of sessions in panels and tabs, and vault unlocking with credential refresh
 * on reconnect. The manager takes a callback asked to approve risks and, optionally, one asked to
 * unlock the vault. The tests change captured variables to change the answers between calls.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class SessionTests
{
    [Fact]
    public void TrustIsAskedOnceAndKeptInItsFile()
    {
        using var folder = new TestFolder();
        var path = folder.File("trust.json");
        // Each call builds a new ConnectionTrust over the same file, so a fresh instance shows
        // only what was saved.
        ConnectionTrust Trust() => new(() => TrustFile.Load(path), approved => TrustFile.Save(path, approved));
        // The store gets this trust, a callback that runs each action at once, and file watching
        // turned off.
        using var store = new ConnectionStore(AppPaths.Create(folder.Path, null), folder.Keys, Trust(), a => a(), watchFiles: false, Timeout.Infinite);
        store.LoadAtLaunch();
        // Only ProxyCommand is reported as a risky option; the -L forward is not listed.
        var risky = new ConnectionItem("risky", ConnectionProtocol.Ssh) { Host = "h", Ssh = new SshSettings { ExtraArguments = "-o \"ProxyCommand=nc %h %p\" -L 80:x:80" } };
        store.Create(risky, null);
        var asked = new List<IReadOnlyList<ConnectionRisk>>();
        var answer = false;
        var sessions = new SessionManager(store, (_, risks) => { asked.Add(risks); return answer; });

        // A refused approval makes Open return null and is not remembered. The next Open asks
        // again, which gives two prompts in all.
        Assert.Null(sessions.Open(risky));
        Assert.Equal(RiskKind.SshOptions, Assert.Single(Assert.Single(asked)).Kind);
        Assert.Equal(["ProxyCommand"], asked[0][0].Options);
        // The same extra arguments also mark the connection as needing its password typed by hand.
        Assert.True(SshArguments.RequiresManualPassword(risky.Ssh.ExtraArguments));
        answer = true;
        Assert.NotNull(sessions.Open(risky));
        Assert.Equal(2, asked.Count);

        // The approval outlives the store, and a changed connection needs a new one.
        var again = Trust();
        Assert.True(again.IsTrusted(risky));
        // A cloned item whose host has changed is no longer trusted, while an item with no risky
        // options needs no approval. A file that cannot be parsed gives no approvals.
        var moved = risky.Clone();
        moved.Host = "elsewhere";
        Assert.False(again.IsTrusted(moved));
        Assert.True(again.IsTrusted(new ConnectionItem("plain", ConnectionProtocol.Ssh)));
        File.WriteAllText(path, "{ broken");
        Assert.False(Trust().IsTrusted(risky));
    }

    [Fact]
    public void SessionsLiveInPanelsAndTabs()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        var a = new ConnectionItem("a", ConnectionProtocol.Ssh) { Host = "a" };
        var b = new ConnectionItem("b", ConnectionProtocol.Ssh) { Host = "b", Panel = "Ops" };
        var c = new ConnectionItem("c", ConnectionProtocol.Ssh) { Host = "c" };
        foreach (var item in new[] { a, b, c }) store.Create(item, null);
        var sessions = new SessionManager(store, (_, _) => true);

        // Opening the same item again returns its session unless newTab asks for a second one.
        var sa = sessions.Open(a)!;
        Assert.Same(sa, sessions.Open(a));
        var sa2 = sessions.Open(a, newTab: true)!;
        var sb = sessions.Open(b)!;
        // An item with no panel went to "General", and the item naming "Ops" created that panel
        // and made it active.
        Assert.Equal(["General", "Ops"], sessions.Panels);
        Assert.Equal("Ops", sessions.ActivePanel);
        var sc = sessions.Open(c)!;
        // A connection without a panel joins the active one.
        Assert.Equal("Ops", sc.Panel);
        // Within Ops, stepping forward from c wraps around to b.
        sessions.SelectNext(1);
        Assert.Same(sb, sessions.Active);

        // The moved session goes to the end of General's order.
        sessions.MoveToPanel(sc.Id, "General");
        Assert.Equal([sa.Id, sa2.Id, sc.Id], sessions.SessionsIn("General").Select(s => s.Id));
        // CloseOthers closes the other sessions in that panel only; b in the renamed panel stays.
        sessions.CloseOthers(sa.Id);
        Assert.Equal([sa], sessions.SessionsIn("General"));
        sessions.RenamePanel("Ops", "Night");
        Assert.Equal("Night", sb.Panel);
        // With two panels open, the new one is named "Panel 3".
        var panel = sessions.NewPanel();
        Assert.Equal("Panel 3", panel);
        // Closing a panel closes its sessions. When General's last session closes, General goes
        // too, but the empty new panel stays and no session is active.
        sessions.ClosePanel("Night");
        Assert.DoesNotContain(sb, sessions.Sessions);
        sessions.Close(sa.Id);
        Assert.Equal(["Panel 3"], sessions.Panels);
        Assert.Null(sessions.Active);
    }

    [Fact]
    public void VaultSessionsUnlockBeforeOpeningAndDropPasswordsOnLock()
    {
        using var folder = new TestFolder();
        using var store = folder.Store();
        store.LoadAtLaunch();
        store.CreateVault("master", remember: false);
        var item = new ConnectionItem("a", ConnectionProtocol.Ssh) { Host = "a" };
        store.Create(item, null);
        store.SetPassword("pw", item.Id);
        store.LockVault();
        var unlock = false;
        // The third argument is asked to unlock the vault and returns whether it did.
        var sessions = new SessionManager(store, (_, _) => true, () =>
        {
            if (unlock) store.UnlockVault("master", remember: false);
            return unlock;
        });

        // The vault is locked and unlocking is declined, so Open gives null.
        Assert.Null(sessions.Open(item));
        unlock = true;
        var session = sessions.Open(item)!;
        Assert.Equal("pw", session.Credentials.Password);

        store.LockVault();
        // Locking the vault empties the password in an open session's credentials.
        Assert.Equal("", session.Credentials.Password);
        unlock = false;
        var generation = session.Generation;
        // A reconnect that cannot unlock leaves Generation unchanged.
        sessions.Reconnect(session.Id);
        Assert.Equal(generation, session.Generation);
        unlock = true;
        var requested = 0;
        session.ReconnectRequested += () => requested++;
        // After unlocking, ReconnectAll raises ReconnectRequested once, reloads the password and
        // sets the phase to Connecting.
        sessions.ReconnectAll();
        Assert.Equal(1, requested);
        Assert.Equal("pw", session.Credentials.Password);
        Assert.Equal(SessionPhase.Connecting, session.State.Phase);

        // Explicit credentials never come from the vault.
        var own = sessions.Open(item, newTab: true, new ResolvedCredentials("u", "", "given"))!;
        Assert.Equal("given", own.Credentials.Password);
        store.LockVault();
        // Explicit credentials stay in place across lock and reconnect.
        sessions.Reconnect(own.Id);
        Assert.Equal("given", own.Credentials.Password);
    }
}
