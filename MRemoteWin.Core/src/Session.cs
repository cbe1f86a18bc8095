using System.Collections.ObjectModel;

namespace MRemoteWin.Core;

public sealed record SessionState(SessionPhase Phase, string? Reason = null, string? Note = null)
{
    public static SessionState Connecting { get; } = new(SessionPhase.Connecting);
    public static SessionState Connected { get; } = new(SessionPhase.Connected);

    public static SessionState Disconnected(string? reason = null) => new(SessionPhase.Disconnected, reason);

    public static SessionState Closed(string note) => new(SessionPhase.Disconnected, Note: note);
}

/// <summary>
/// One live or recent connection.
/// </summary>
public sealed class Session
{
    public Session(ConnectionItem connection, ResolvedCredentials credentials, string panel)
    {
        Id = Guid.NewGuid();
        Connection = connection;
        Credentials = credentials;
        State = SessionState.Connecting;
        Panel = panel;
    }

    public Guid Id { get; }
    public ConnectionItem Connection { get; }
    public ResolvedCredentials Credentials { get; private set; }
    public SessionState State { get; private set; }

    /// <summary>Bumped on reconnect.</summary>
    public int Generation { get; private set; }

    public string Title => Connection.Name;

    /// <summary>
    /// The panel the session docks into.
    /// </summary>
    public string Panel { get; internal set; }

    /// <summary>
    /// Whether <see cref="Credentials"/> comes from the vault. Captured at open
    /// from the credentials the session was handed.
    /// </summary>
    internal bool UsesVault { get; set; }

    // The stored entry the open drew from
    internal Guid? PasswordSource { get; set; }
    internal Func<bool>? ReconnectAllowed { get; set; }

    /// <summary>
    /// Called when the vault locks, so no vault-derived password stays in memory; Reconnect
    /// restores it.
    /// </summary>
    internal void DropPassword() => Credentials = Credentials with { Password = "" };

    internal void RefreshPassword(string password) => Credentials = Credentials with { Password = password };

    public event Action? StateChanged;
    public event Action? ReconnectRequested;
    public event Action? RestartClipboardRequested;

    public void SetState(SessionState state)
    {
        // Records compare by value, so setting an equal state raises no StateChanged.
        if (state == State)
            return;

        State = state;
        StateChanged?.Invoke();
    }

    public void Fail(string reason) => SetState(SessionState.Disconnected(reason));

    public void Reconnect()
    {
        // Null means no restriction; only an explicit false blocks the reconnect.
        if (ReconnectAllowed?.Invoke() == false)
            return;

        // Generation rises before state changes so handlers can tell a new attempt from an old
        // one.
        Generation++;
        SetState(SessionState.Connecting);
        ReconnectRequested?.Invoke();
    }

    public void RestartServerClipboard() => RestartClipboardRequested?.Invoke();
}

/// <summary>
/// Holds the session list and the active tab. Pure state; the shell decides how tabs
/// look.
/// </summary>
public sealed class SessionManager
{
    private readonly ConnectionStore store;
    private readonly Func<ConnectionItem, IReadOnlyList<ConnectionRisk>, bool> confirmRisk;
    private readonly Func<bool>? unlockVault;
    private readonly Dictionary<string, Guid> _selected = [];

    public ObservableCollection<Session> Sessions { get; } = [];

    /// <summary>
    /// Open panels, leftmost first.
    /// </summary>
    public ObservableCollection<string> Panels { get; } = [];

    public SessionManager(
        ConnectionStore store,
        Func<ConnectionItem, IReadOnlyList<ConnectionRisk>, bool> confirmRisk,
        Func<bool>? unlockVault = null)
    {
        this.store = store;
        this.confirmRisk = confirmRisk;
        this.unlockVault = unlockVault;
        // Every vault session's password is dropped and Reconnect restores it; explicit ones
        // survive the lock.
        store.VaultLocked += () =>
        {
            foreach (var session in Sessions.Where(s => s.UsesVault))
                session.DropPassword();
        };
    }

    /// A vault that exists but is locked: ask for the master password before a
    /// session resolves its credentials. False if there is none, or it was cancelled.
    private bool EnsureVault() =>
        !store.Vault.Exists || store.VaultUnlocked || ((unlockVault?.Invoke() ?? false) && store.VaultUnlocked);

    public static string DefaultPanel => CoreStrings.DefaultPanel;

    public string? ActivePanel { get; private set; }

    public Session? Active { get; private set; }

    public event Action? ActiveChanged;
    public event Action? PanelsChanged;

    public List<Session> SessionsIn(string panel) => Sessions.Where(s => s.Panel == panel).ToList();

    /// <summary>
    /// Re-focuses an existing session for this connection if one is live, otherwise
    /// starts a new one. Returns the session that ends up showing.
    /// </summary>
    public Session? Open(ConnectionItem item, bool newTab = false, ResolvedCredentials? credentials = null)
    {
        if (item.IsFolder)
            return null;

        if (!newTab)
        {
            var existing = Sessions.FirstOrDefault(s => s.Connection.Id == item.Id);
            if (existing != null)
            {
                Activate(existing);
                return existing;
            }
        }

        // Explicit credentials skip the vault prompt; a cancelled unlock opens nothing.
        if (credentials == null && !EnsureVault())
            return null;

        if (!store.Trust.IsTrusted(item))
        {
            if (!confirmRisk(item, ConnectionTrust.Risks(item)))
                return null;
            // Trust is recorded only after the user accepts the risks, so the prompt appears once
            // per item.
            store.Trust.Trust(item);
        }

        var panel = PanelName.Normalize(item.Panel);
        if (panel.Length == 0)
            panel = ActivePanel ?? DefaultPanel;

        var usesVault = credentials is null;
        // The item is cloned so later edits in the store do not change a live session.
        var session = new Session(item.Clone(), credentials ?? store.Credentials(item.Id), panel)
        {
            UsesVault = usesVault,
            PasswordSource = usesVault ? store.PasswordSource(item.Id) : null,
            // A session that drew its password from the vault needs it back when it
            // reconnects or comes up after an idle lock. Explicit credentials are the
            // caller's choice and survive a lock; gaining a master password must not
            // refuse a session that was already usable.
            ReconnectAllowed = () => !usesVault || !store.Vault.Exists || store.VaultUnlocked,
        };

        if (!Panels.Contains(panel))
            Panels.Add(panel);

        Sessions.Add(session);
        Activate(session);
        PanelsChanged?.Invoke();
        return session;
    }

    public void Activate(Session? session)
    {
        if (session != null)
        {
            _selected[session.Panel] = session.Id;
            ActivePanel = session.Panel;
        }

        Refresh();
    }

    /// <summary>Makes the named panel the active one.</summary>
    public void ActivatePanel(string name)
    {
        if (!Panels.Contains(name) || ActivePanel == name)
            return;

        ActivePanel = name;
        Refresh();
        PanelsChanged?.Invoke();
    }

    public void Close(Guid id)
    {
        var index = IndexOf(id);
        if (index < 0)
            return;

        var session = Sessions[index];
        // Position within the panel is taken before removal so the neighbour at the same spot gets
        // selected.
        var panelIndex = SessionsIn(session.Panel).IndexOf(session);

        Sessions.RemoveAt(index);

        var remaining = SessionsIn(session.Panel);
        if (remaining.Count == 0)
        {
            RemovePanel(session.Panel);
        }
        else if (_selected.GetValueOrDefault(session.Panel) == id)
        {
            // Min picks the new last tab when the closed one was last; e.g. closing index 2 of 3
            // selects index 1.
            _selected[session.Panel] = remaining[Math.Min(panelIndex, remaining.Count - 1)].Id;
        }

        Refresh();
        PanelsChanged?.Invoke();
    }

    public void CloseOthers(Guid id)
    {
        var keep = Sessions.FirstOrDefault(s => s.Id == id);
        if (keep == null)
            return;

        // ToList snapshots first because Close mutates Sessions.
        foreach (var other in SessionsIn(keep.Panel).Where(s => s.Id != id).ToList())
            Close(other.Id);
    }

    public void Reconnect(Guid id)
    {
        var session = Sessions.FirstOrDefault(s => s.Id == id);
        if (session == null)
            return;

        // A vault session may come up after an idle lock. Credentials handed in at
        // open are the caller's choice and survive the lock.
        if (session.UsesVault)
        {
            if (!EnsureVault())
                return;
            // Refresh rather than keep what Open resolved: a master password set or
            // changed after launch must reach the session. Not the store-wide source
            // member, which another tab's open could have moved since this one opened.
            session.RefreshPassword(session.PasswordSource is { } source ? store.Password(source) ?? "" : "");
        }

        session.Reconnect();
    }

    /// <summary>Reconnects every open session.</summary>
    public void ReconnectAll()
    {
        // One unlock prompt up front; cancelling it stops all reconnects, including
        // explicit-credential sessions.
        if (Sessions.Any(s => s.UsesVault) && !EnsureVault())
            return;

        foreach (var session in Sessions.ToList())
            Reconnect(session.Id);
    }

    public void SelectNext(int offset)
    {
        var active = Active;
        if (active == null)
            return;

        // Active is only set when it lies in ActivePanel, so this list contains it and is not
        // empty.
        var inPanel = SessionsIn(ActivePanel!);
        var index = inPanel.IndexOf(active);
        // Double modulo keeps negative offsets in range; offset -1 at index 0 of 3 gives 2.
        Activate(inPanel[((index + offset) % inPanel.Count + inPanel.Count) % inPanel.Count]);
    }

    /// <summary>Adds a panel and makes it the active one.</summary>
    public string NewPanel()
    {
        // Starts at Count + 1 and skips taken names, so names never collide even after renames.
        var number = Panels.Count + 1;
        while (Panels.Contains($"Panel {number}"))
            number++;

        var panel = $"Panel {number}";
        Panels.Add(panel);
        ActivePanel = panel;
        Refresh();
        PanelsChanged?.Invoke();
        return panel;
    }

    public void RenamePanel(string oldName, string newName)
    {
        newName = PanelName.Normalize(newName);
        var index = Panels.IndexOf(oldName);
        if (newName.Length == 0 || newName == oldName || index < 0)
            return;

        // Renaming onto an existing panel merges the two
        if (Panels.Contains(newName))
            Panels.RemoveAt(index);
        else
            Panels[index] = newName;

        foreach (var session in Sessions.Where(s => s.Panel == oldName))
            session.Panel = newName;

        if (_selected.Remove(oldName, out var selected))
            _selected.TryAdd(newName, selected);

        if (ActivePanel == oldName)
            ActivePanel = newName;

        Refresh();
        PanelsChanged?.Invoke();
    }

    public void ClosePanel(string name)
    {
        // Removes without calling Close, so no per-session selection shuffling; RemovePanel clears
        // the selection.
        foreach (var session in Sessions.Where(s => s.Panel == name).ToList())
            Sessions.Remove(session);

        RemovePanel(name);
        Refresh();
        PanelsChanged?.Invoke();
    }

    public void SelectNextPanel(int offset)
    {
        if (ActivePanel == null || Panels.Count == 0)
            return;

        var index = Panels.IndexOf(ActivePanel);
        ActivatePanel(Panels[((index + offset) % Panels.Count + Panels.Count) % Panels.Count]);
    }

    /// <summary>
    /// Moves a session to another panel, creating it if it isn't there yet.
    /// A name normalising to nothing is ignored.
    /// </summary>
    public void MoveToPanel(Guid sessionId, string panel)
    {
        panel = PanelName.Normalize(panel);
        if (panel.Length == 0)
            return;

        var index = IndexOf(sessionId);
        if (index < 0 || Sessions[index].Panel == panel)
            return;

        var session = Sessions[index];
        var from = session.Panel;

        if (!Panels.Contains(panel))
            Panels.Add(panel);

        // The tab goes to the end of its new panel
        Sessions.Move(index, Sessions.Count - 1);
        session.Panel = panel;
        _selected[panel] = session.Id;
        ActivePanel = panel;

        var remaining = SessionsIn(from);
        if (remaining.Count == 0)
            RemovePanel(from);
        else if (_selected.GetValueOrDefault(from) == sessionId)
            _selected[from] = remaining[0].Id;

        Refresh();
        PanelsChanged?.Invoke();
    }

    /// <summary>
    /// Moves a session in its own panel so that it sits before <paramref name="beforeId"/>;
    /// the panel's last when that is null. Ignored across panels or when nothing would change.
    /// </summary>
    public void Reorder(Guid sessionId, Guid? beforeId)
    {
        var index = IndexOf(sessionId);
        if (index < 0 || sessionId == beforeId)
            return;

        var panel = Sessions[index].Panel;

        int target;
        if (beforeId is { } before)
        {
            var targetIndex = IndexOf(before);
            if (targetIndex < 0 || Sessions[targetIndex].Panel != panel)
                return;
            // Move removes first, so a later target shifts down by one; index 1 before index 4
            // lands at 3.
            target = targetIndex > index ? targetIndex - 1 : targetIndex;
        }
        else
        {
            var inPanel = SessionsIn(panel);
            // Moving to the index of the panel's last tab places it after that tab when it is
            // later in the list.
            target = IndexOf(inPanel[^1].Id);
        }

        if (target == index)
            return;

        Sessions.Move(index, target);
        PanelsChanged?.Invoke();
    }

    private void RemovePanel(string name)
    {
        var index = Panels.IndexOf(name);
        if (index < 0)
            return;

        Panels.RemoveAt(index);
        _selected.Remove(name);

        if (ActivePanel == name)
            ActivePanel = Panels.Count == 0 ? null : Panels[Math.Min(index, Panels.Count - 1)];
    }

    private void Refresh()
    {
        // A stale selection pointing into another panel must not win
        var next = ActivePanel != null && _selected.TryGetValue(ActivePanel, out var selected)
            ? Sessions.FirstOrDefault(s => s.Id == selected && s.Panel == ActivePanel)
            : null;

        // ActiveChanged fires only when the active session really changes.
        if (ReferenceEquals(next, Active))
            return;

        Active = next;
        ActiveChanged?.Invoke();
    }

    private int IndexOf(Guid id)
    {
        for (var i = 0; i < Sessions.Count; i++)
        {
            if (Sessions[i].Id == id)
                return i;
        }

        return -1;
    }
}
