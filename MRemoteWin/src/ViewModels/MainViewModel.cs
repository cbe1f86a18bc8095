using System.Collections.ObjectModel;
using System.Windows.Input;
using MRemoteWin.Core;
using MRemoteWin.Updates;
using MRemoteWin.Views;

namespace MRemoteWin.ViewModels;

/// <summary>
/// The main window's state: the connection tree, the sessions and their tabs, the logs pane, and
/// what the store reports (errors shown, information logged, a conflict resolved by the user).
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    readonly Dialogs _dialogs;
    readonly LogStore _log;
    readonly FileHistory _history;
    readonly Func<SettingsOptions> _settings;
    readonly UpdateChecker _updates;
    readonly string? _launchError;
    TabViewModel? _activeTab;
    bool _sidebarAutoHide;
    string _sidebarPane = ConnectionsPane;

    public const string ConnectionsPane = "connections";
    public const string LogsPane = "logs";

    public MainViewModel(ConnectionStore store, Dialogs dialogs, LogStore log, LogsOptions logs, FileHistory history,
        Func<SettingsOptions> settings, UpdateChecker updates)
    {
        Store = store;
        _dialogs = dialogs;
        _log = log;
        _history = history;
        _settings = settings;
        _updates = updates;
        // The launch ran before this view model existed; its error is shown once the window is up.
        _launchError = store.LastError;
        Tree = new TreeViewModel(store);
        Logs = new LogsViewModel(log, logs);
        Sessions = new SessionManager(store, dialogs.ConfirmRisk, () => dialogs.Vault(VaultPromptMode.Unlock));
        Sessions.Sessions.CollectionChanged += (_, _) => SyncTabs();
        Sessions.PanelsChanged += SyncTabs;
        // Another session may be active in another panel, so the tabs and panel follow as well.
        Sessions.ActiveChanged += SyncTabs;
        store.ErrorRaised += message =>
        {
            log.Add(LogLevel.Error, LogSource.App, message);
            dialogs.Error(message);
        };
        store.InfoRaised += message => log.Add(LogLevel.Info, LogSource.App, message);
        store.ConflictRaised += ResolveConflict;
        store.Changed += () => OnPropertyChanged(nameof(Title));
        store.Saved += () => OnPropertyChanged(nameof(Title));
        OpenCommand = new RelayCommand(() => Open(Tree.Selected?.Id, newTab: false), () => Tree.Selected is { IsFolder: false });
        SettingsCommand = new RelayCommand(ShowSettings);
        CheckUpdatesCommand = new RelayCommand(() => _ = _updates.CheckNowAsync());
        CreateCommands();
    }

    public ConnectionStore Store { get; }
    public SessionManager Sessions { get; }
    public TreeViewModel Tree { get; }
    public LogsViewModel Logs { get; }

    public string Title => $"{Store.DisplayName}{(Store.HasUnsavedChanges ? " *" : "")} — {AppInfo.Name}";

    /// <summary>Every open session's tab, in every panel.</summary>
    public ObservableCollection<TabViewModel> AllTabs { get; } = [];

    /// <summary>The tabs of the active panel, for the tab row.</summary>
    public ObservableCollection<TabViewModel> Tabs { get; } = [];

    public ObservableCollection<string> Panels => Sessions.Panels;

    public string? ActivePanel => Sessions.ActivePanel;

    public TabViewModel? ActiveTab
    {
        get => _activeTab;
        private set
        {
            if (_activeTab == value) return;
            if (_activeTab is not null) _activeTab.IsActive = false;
            _activeTab = value;
            if (value is not null) value.IsActive = true;
            OnPropertyChanged();
        }
    }

    public bool HasTabs => AllTabs.Count > 0;

    public bool SidebarAutoHide
    {
        get => _sidebarAutoHide;
        set => Set(ref _sidebarAutoHide, value);
    }

    /// <summary><see cref="ConnectionsPane"/> or <see cref="LogsPane"/>.</summary>
    public string SidebarPane
    {
        get => _sidebarPane;
        set => Set(ref _sidebarPane, value);
    }

    public RelayCommand OpenCommand { get; }
    public RelayCommand SettingsCommand { get; }
    public RelayCommand CheckUpdatesCommand { get; }

    public void ReportLaunchError()
    {
        if (_launchError is not null) _dialogs.Error(_launchError);
    }

    /// <summary>A vault on disk is unlocked at launch: with the remembered key, else by asking.</summary>
    public void OpenVaultAtLaunch()
    {
        if (!Store.Vault.Exists || Store.VaultUnlocked || Store.UnlockWithRememberedKey()) return;
        _dialogs.Vault(VaultPromptMode.Unlock);
    }

    /// <summary>Pending edits are written first; what still cannot be saved is only lost with consent.</summary>
    public bool CanClose()
    {
        Store.FlushPendingSave();
        return !Store.HasUnsavedChanges
               || _dialogs.Choose(Strings.UnsavedTitle, string.Format(Strings.UnsavedMessage, Store.DisplayName), Strings.CloseAnyway, Strings.Cancel) == 0;
    }

    /// <summary>Opens a connection of the tree, or brings its open session forward.</summary>
    public void Open(Guid? id, bool newTab)
    {
        if (id is not { } value || Store.Item(value) is not { IsFolder: false } item) return;
        if (ConnectionValidation.Error(item) is { } error)
        {
            _dialogs.Error(error);
            return;
        }
        if (Sessions.Open(item, newTab) is not { } session) return;
        _log.Add(LogLevel.Info, LogSource.App, string.Format(Strings.LogOpening, item.Name), item.Id, item.Name);
        ActiveTab = AllTabs.FirstOrDefault(t => t.Session == session);
    }

    public void CloseTab(TabViewModel tab) => Sessions.Close(tab.Id);

    public void ActivateTab(TabViewModel tab) => Sessions.Activate(tab.Session);

    void ShowSettings() => _dialogs.Settings(new SettingsViewModel(_settings(), Logs));

    void ResolveConflict()
    {
        switch (_dialogs.Choose(Strings.ConflictTitle, string.Format(Strings.ConflictMessage, Store.DisplayName),
                    Strings.ConflictReload, Strings.ConflictOverwrite, Strings.Later))
        {
            case 0: Store.ResolveConflictReload(); break;
            case 1: Store.ResolveConflictOverwrite(); break;
        }
    }

    void SyncTabs()
    {
        var sessions = Sessions.Sessions;
        foreach (var gone in AllTabs.Where(t => !sessions.Contains(t.Session)).ToList()) AllTabs.Remove(gone);
        foreach (var session in sessions.Where(s => AllTabs.All(t => t.Session != s))) AllTabs.Add(new TabViewModel(session));
        foreach (var tab in AllTabs) tab.PanelChanged();
        var shown = sessions.Where(s => s.Panel == Sessions.ActivePanel).Select(s => AllTabs.First(t => t.Session == s)).ToList();
        if (!Tabs.SequenceEqual(shown))
        {
            Tabs.Clear();
            foreach (var tab in shown) Tabs.Add(tab);
        }
        Tree.SetOpen(sessions.Select(s => s.Connection.Id).ToHashSet());
        OnPropertyChanged(nameof(HasTabs));
        OnPropertyChanged(nameof(ActivePanel));
        SyncActive();
    }

    void SyncActive() => ActiveTab = AllTabs.FirstOrDefault(t => t.Session == Sessions.Active);
}
