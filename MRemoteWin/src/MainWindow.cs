/*
 * Builds the app's services (connection store, file history, log options, dialogs and update
 * checker), hands them to MainViewModel, and turns the view model's state into window content.
 * Each tab in AllTabs gets one SessionHost, and only the active tab's host is visible. The side
 * panel either sits docked in the tree column or is moved into a separate ConnectionsDrawer window
 * whose opening and closing AutoHidePolicy drives with dispatcher timers. Window bounds, tree
 * width, properties height and auto-hide mode are read before the window is shown and written back
 * when it closes. Pressing and releasing Alt on its own opens the title-row menu unless focus is
 * inside a session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Platform;
using MRemoteWin.Updates;
using MRemoteWin.ViewModels;
using MRemoteWin.Views;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace MRemoteWin;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Keyed by tab Id and kept in step with AllTabs by OnTabsChanged; every host is disposed when
    /// the window closes.
    /// </summary>
    private readonly Dictionary<Guid, SessionHost> _hosts = new();
    /// <summary>
    /// Set on each key down but a repeat, so any key pressed after Alt clears it and a later Alt
    /// release does not open the menu.
    /// </summary>
    private bool _altAlone;
    /// <summary>
    /// Read from the saved placement and applied only in the Loaded handler, after the window
    /// exists.
    /// </summary>
    private bool _startAutoHide;
    /// <summary>
    /// The docked tree-column width, remembered while the column is collapsed or the panel lives in
    /// the drawer; DrawerBounds also takes the drawer's width from it.
    /// </summary>
    private GridLength _treeWidth = new(300);
    /// <summary>
    /// Created on the first switch to auto-hide and reused from then on.
    /// </summary>
    private ConnectionsDrawer? _drawer;
    /// <summary>
    /// Assigned in SetUpDrawer, which the constructor calls before anything reads it.
    /// </summary>
    private AutoHidePolicy _policy = null!;

    public MainWindow()
    {
        InitializeComponent();
        var paths = App.Paths;
        // A test store gets in-memory keys and trust, so nothing is read from or written to the
        // key and trust files.
        IVaultKeyStore keys = paths.IsTestStore ? new MemoryVaultKeyStore() : new DpapiVaultKeyStore(paths.VaultKeyPath);
        var trust = paths.IsTestStore ? ConnectionTrust.InMemory() : new ConnectionTrust(
            () => TrustFile.Load(paths.TrustPath),
            approved => TrustFile.Save(paths.TrustPath, approved));
        // Store callbacks are queued onto the UI thread.
        var store = new ConnectionStore(paths, keys, trust, post: action => Dispatcher.BeginInvoke(action));
        var history = new FileHistory(paths.IsTestStore ? null : paths.SettingsPath);
        history.Launch(store, App.StartupFile);
        // Each log-option action is queued on the dispatcher and waits 250 ms before it runs.
        var logs = new LogsOptions(
            dispatch: run => Dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(250);
                run();
            }),
            initialFilter: AppLog.LevelFilter,
            initialVerbose: AppLog.Verbose,
            setFilter: AppLog.SetLevelFilter,
            setVerbose: AppLog.SetVerbose,
            export: AppLog.ExportInfo);
        // Lambdas are passed because _vm is not assigned yet; _vm.Store is read only when a dialog
        // asks for it.
        var dialogs = new Dialogs(() => this, () => _vm.Store);
        // The same override feeds both the feed source and the decision whether to check at all.
        var updateUrl = Environment.GetEnvironmentVariable("MRM_UPDATE_URL");
        var feed = VelopackFeed.Create(UpdatePolicy.Source(updateUrl));
        var updates = new UpdateChecker(
            feed,
            dialogs,
            UpdatePolicy.ShouldCheck(feed.IsInstalled, paths.IsTestStore, updateUrl),
            paths.SettingsPath,
            log: AppLog.Store,
            exitApp: () => Dispatcher.BeginInvoke(Close));
        _vm = new MainViewModel(store, dialogs, AppLog.Store, logs, history, SettingsOptions, updates);
        DataContext = _vm;
        // Set explicitly because the panel may be moved into the drawer window, where it would no
        // longer inherit this window's DataContext.
        SidePanel.DataContext = _vm;
        // The taskbar and Alt+Tab show the same title as the title row.
        SetBinding(TitleProperty, new System.Windows.Data.Binding(nameof(MainViewModel.Title)));
        EmptyHint.Text = Strings.EmptyHint;
        // NewDrawer copies the window's key bindings, so every binding here, Ctrl+F and Ctrl+B
        // included, must be added before a drawer is created.
        foreach (var shortcut in _vm.Shortcuts)
            InputBindings.Add(new KeyBinding(shortcut.Command, shortcut.Key, shortcut.Modifiers));
        InputBindings.Add(new KeyBinding(new RelayCommand(SidePanel.FocusSearch), Key.F, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(ToggleConnections), Key.B, ModifierKeys.Control));
        TitleRow.ToggleConnectionsRequested += ToggleConnections;
        TitleRow.TogglePinRequested += () => SetAutoHide(!_vm.SidebarAutoHide);
        // Creates _policy, which ShowConnectionsState and the pin and toggle handlers read.
        SetUpDrawer();
        ShowConnectionsState();
        TitleRow.ExitRequested += Close;
        PreviewKeyUp += OnAltReleased;
        HookTabs();
        // Runs before the window is shown so the bounds and startup location take effect.
        RestorePlacement();
        Loaded += (_, _) =>
        {
            _vm.ReportLaunchError();
            OpenVault();
            var bridgeOverride = Environment.GetEnvironmentVariable("MRM_BRIDGE_URL");
            // The bridge offer replaces the launch update check; neither task is awaited.
            if (BridgeInstaller.ShouldOffer(feed.IsInstalled, bridgeOverride)) OfferMoveToFgAsync(BridgeInstaller.SetupUrl(bridgeOverride));
            else updates.CheckAtLaunchAsync();
            // With a saved auto-hide mode and no open tabs, the drawer is opened so the
            // connections are in view.
            if (!_startAutoHide) return;
            SetAutoHide(true);
            if (!_vm.HasTabs) _policy.Toggle();
        };
    }

    /// <summary>
    /// Choice 0 is the Move button. A null result from MigrateAsync means success: the app is
    /// flagged to uninstall on exit and closes. Any other string is logged and shown next to the
    /// bridge page link.
    /// </summary>
    async Task OfferMoveToFgAsync(Uri setupUrl)
    {
        var choice = PromptDialog.Show(this, Strings.BridgeTitle, Strings.BridgeMessage, [Strings.BridgeMove, Strings.BridgeLater]).Choice;
        if (choice != 0) return;
        // Shutting down with unsaved edits would lose them.
        _vm.Store.FlushPendingSave();
        // The finally block clears the wait cursor even if MigrateAsync throws.
        Mouse.OverrideCursor = Cursors.Wait;
        string? failure;
        try
        {
            failure = await new BridgeInstaller(new BridgeShell()).MigrateAsync(setupUrl);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        if (failure is null)
        {
            App.UninstallOnExit = true;
            Close();
            return;
        }
        AppLog.Store.Add(LogLevel.Error, LogSource.App, string.Format(Strings.LogBridgeFailed, failure));
        PromptDialog.Show(this, Strings.BridgeFailedTitle,
            string.Format(Strings.BridgeFailedMessage, failure, BridgeInstaller.PageUrl),
            [Strings.Ok]);
    }

    /// <summary>
    /// The current language is read once here; the setter reloads the file before saving so that
    /// settings written since then are kept, and only Language changes in the copied record.
    /// </summary>
    SettingsOptions SettingsOptions()
    {
        var settings = AppSettings.Load(App.Paths.SettingsPath);
        return new SettingsOptions(settings.Language, Localization.AtLaunch,
            language =>
            {
                var next = AppSettings.Load(App.Paths.SettingsPath) with { Language = language };
                next.Save(App.Paths.SettingsPath);
            },
            Theme.Choice, Theme.Set, RestartForLanguage, Localization.WindowsUi);
    }

    /// Strings are bound when the UI is built, so switching language means rebuilding it the way opening it did.
    void RestartForLanguage()
    {
        // Copied with ToList because closing an owned window changes OwnedWindows during the loop.
        foreach (var settingsWindow in OwnedWindows.OfType<SettingsWindow>().ToList()) settingsWindow.Close();
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is set before Close. If the window is still visible afterwards, OnClosing
            // cancelled the close, so the flag is cleared and a later ordinary exit does not
            // relaunch.
            Localization.RelaunchOnExit = true;
            Close();
            if (IsVisible) Localization.RelaunchOnExit = false;
        });
    }

    // Another instance may have rewritten the selected file while this one was away.
    void OnActivated(object? sender, EventArgs e) => _vm.Store.CheckForExternalChange();

    /// <summary>
    /// CanClose may veto the close. After that, placement is saved while the layout is still
    /// intact, session hosts are disposed, and the store is disposed last.
    /// </summary>
    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_vm.CanClose()) { e.Cancel = true; return; }
        SavePlacement();
        foreach (var host in _hosts.Values) host.Dispose();
        _hosts.Clear();
        _vm.Store.Dispose();
    }

    void OnExit(object sender, RoutedEventArgs e) => Close();

    void OpenVault() => _vm.OpenVaultAtLaunch();

    void HookTabs()
    {
        _vm.AllTabs.CollectionChanged += OnTabsChanged;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ActiveTab)) ShowActiveTab();
        };
    }

    /// <summary>
    /// Compares _hosts with AllTabs instead of reading the event args, so any kind of change lands
    /// in the same state. Stale hosts are removed through a ToList snapshot, because the dictionary
    /// changes inside the loop. New hosts start collapsed, and ShowActiveTab reveals the active
    /// one.
    /// </summary>
    void OnTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (var id in _hosts.Keys.Where(id => _vm.AllTabs.All(t => t.Id != id)).ToList())
        {
            SessionPanes.Children.Remove(_hosts[id]);
            _hosts[id].Dispose();
            _hosts.Remove(id);
        }
        foreach (var tab in _vm.AllTabs.Where(t => !_hosts.ContainsKey(t.Id)))
        {
            // The callbacks reconnect the tab, close it, or open the logs filtered to the tab's
            // connection.
            var host = new SessionHost(tab,
                () => _vm.Sessions.Reconnect(tab.Id),
                () => _vm.CloseTab(tab),
                () => ShowLogs(tab.Session.Connection.Id))
            { Visibility = Visibility.Collapsed };
            _hosts[tab.Id] = host;
            SessionPanes.Children.Add(host);
        }
        EmptyHint.Visibility = _vm.HasTabs ? Visibility.Collapsed : Visibility.Visible;
        ShowActiveTab();
    }

    /// <summary>
    /// Focus is set through InvokeAsync so it runs after the visibility change. GetValueOrDefault
    /// covers a host removed before the call runs.
    /// </summary>
    void ShowActiveTab()
    {
        var activeId = _vm.ActiveTab?.Id;
        foreach (var (id, host) in _hosts)
            host.Visibility = id == activeId ? Visibility.Visible : Visibility.Collapsed;
        if (activeId is { } shownId)
            Dispatcher.InvokeAsync(() => _hosts.GetValueOrDefault(shownId)?.FocusSession());
    }

    /// <summary>
    /// Example: an Alt press alone leaves _altAlone true, so its release clicks the menu button.
    /// With Alt+F, the F press clears the flag and the release does nothing. The release is also
    /// ignored when focus is inside a session.
    /// </summary>
    void OnAltReleased(object sender, KeyEventArgs e)
    {
        if (e.SystemKey is Key.LeftAlt or Key.RightAlt && _altAlone
            && !InSession(Keyboard.FocusedElement as DependencyObject))
        {
            TitleRow.MenuButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            e.Handled = true;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // WPF reports Alt as Key.System with the real key in SystemKey. Repeats are skipped so
        // that holding Alt keeps the flag set.
        if (!e.IsRepeat) _altAlone = e.Key == Key.System && e.SystemKey is Key.LeftAlt or Key.RightAlt;
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Walks up visual parents and falls back to logical parents for elements outside the visual
    /// tree. It returns true at the first SessionHost ancestor and false for null or when the root
    /// is reached.
    /// </summary>
    static bool InSession(DependencyObject? element)
    {
        while (element is not null and not SessionHost)
            element = VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
        return element is SessionHost;
    }

    /// Show the logs pane for one connection.
    void ShowLogs(Guid connectionId)
    {
        if (_vm.SidebarAutoHide)
        {
            if (!_policy.IsOpen) _policy.Toggle();
        }
        else if (SidePanel.Visibility != Visibility.Visible)
            ToggleDocked();
        _vm.SidebarPane = "logs";
        _vm.Logs.ShowConnection(connectionId);
    }

    void ToggleConnections()
    {
        if (_vm.SidebarAutoHide) { _policy.Toggle(); return; }
        ToggleDocked();
    }

    /// <summary>
    /// MinWidth drops to 0 when collapsing, since a 200 minimum would keep a 200-wide column.
    /// Expanding restores both the minimum and the remembered width.
    /// </summary>
    void ToggleDocked()
    {
        if (SidePanel.Visibility == Visibility.Visible)
        {
            _treeWidth = TreeColumn.Width;
            SidePanel.Visibility = Visibility.Collapsed;
            TreeColumn.MinWidth = 0;
            TreeColumn.Width = new GridLength(0);
        }
        else
        {
            SidePanel.Visibility = Visibility.Visible;
            TreeColumn.MinWidth = 200;
            TreeColumn.Width = _treeWidth;
        }
        ShowConnectionsState();
    }

    /// <summary>The Connections button is pressed while the pane is shown, docked or in the drawer.</summary>
    void ShowConnectionsState() =>
        TitleRow.ConnectionsShown = _vm.SidebarAutoHide ? _policy.IsOpen : SidePanel.Visibility == Visibility.Visible;

    /// <summary>
    /// Wraps an Action as an IDisposable so a scheduled timer can be cancelled.
    /// </summary>
    sealed class Disposable(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    void SetUpDrawer()
    {
        // The scheduler the policy uses: each delay starts a one-shot DispatcherTimer, and
        // disposing the returned handle stops the timer before its action runs.
        _policy = new AutoHidePolicy((delay, action) =>
        {
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = delay };
            timer.Tick += (_, _) => { timer.Stop(); action(); };
            timer.Start();
            return new Disposable(timer.Stop);
        });
        _policy.Changed += OnDrawerChanged;
        // While a modal loop or a context menu runs, the drawer must not close out from under it.
        ComponentDispatcher.EnterThreadModal += (_, _) => _policy.SetRenaming(true);
        ComponentDispatcher.LeaveThreadModal += (_, _) => _policy.SetRenaming(false);
        SidePanel.ContextMenuOpening += (_, _) => _policy.SetRenaming(true);
        SidePanel.ContextMenuClosing += (_, _) => _policy.SetRenaming(false);
        // The drawer follows the session area whenever it or the window moves or resizes;
        // minimizing closes the drawer instead.
        SessionPanes.SizeChanged += (_, _) => PlaceDrawer();
        LocationChanged += (_, _) => PlaceDrawer();
        SizeChanged += (_, _) => PlaceDrawer();
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) _policy.Close(); else PlaceDrawer(); };
    }

    void SetAutoHide(bool autoHide)
    {
        // Auto-hide is current exactly when the panel is not a child of Body. Example: with the
        // panel in the drawer, a request for true returns at once.
        if (autoHide == !ReferenceEquals(SidePanel.Parent, Body)) return;
        // The drawer is closed before the panel is moved between windows.
        _policy.Close();
        if (autoHide)
        {
            // If the docked panel was collapsed, _treeWidth already holds the width ToggleDocked
            // saved.
            if (SidePanel.Visibility == Visibility.Visible) _treeWidth = TreeColumn.Width;
            Body.Children.Remove(SidePanel);
            // A panel collapsed while docked is made visible so the drawer shows it.
            SidePanel.Visibility = Visibility.Visible;
            TreeColumn.MinWidth = 0;
            TreeColumn.Width = new GridLength(0);
            TreeLine.Visibility = TreeSplitter.Visibility = Visibility.Collapsed;
            _drawer ??= NewDrawer();
            _drawer.Body = SidePanel;
        }
        else
        {
            if (_drawer is not null) _drawer.Body = null;
            // Assigning null to the drawer's Body leaves the panel without a parent, so it is
            // reinserted first in Body and pinned to column 0.
            if (SidePanel.Parent is null) Body.Children.Insert(0, SidePanel);
            Grid.SetColumn(SidePanel, 0);
            TreeLine.Visibility = TreeSplitter.Visibility = Visibility.Visible;
            TreeColumn.MinWidth = 200;
            TreeColumn.Width = _treeWidth;
        }
        _vm.SidebarAutoHide = autoHide;
        ShowConnectionsState();
    }

    /// <summary>
    /// Owner keeps the drawer above this window and minimizes it together with this window.
    /// </summary>
    ConnectionsDrawer NewDrawer()
    {
        var drawer = new ConnectionsDrawer { Owner = this };
        drawer.PointerEntered += _policy.PointerEntered;
        drawer.PointerLeft += _policy.PointerLeft;
        drawer.EscapePressed += _policy.Close;
        // The drawer is a separate window; without this the shortcuts would do nothing there.
        foreach (var binding in InputBindings.OfType<KeyBinding>())
            drawer.InputBindings.Add(new KeyBinding(binding.Command, binding.Key, binding.Modifiers));
        return drawer;
    }

    /// <summary>
    /// On opening, the drawer is placed over a freshly laid-out window and the search box is
    /// focused. On closing, focus returns to this window and the active session only if the drawer
    /// held it.
    /// </summary>
    void OnDrawerChanged()
    {
        ShowConnectionsState();
        if (_drawer is null) return;
        if (_policy.IsOpen)
        {
            // The bounds are measured against a settled layout.
            UpdateLayout();
            _drawer.Open(DrawerBounds());
            SidePanel.FocusSearch();
        }
        else
        {
            var hadFocus = _drawer.IsActive;
            _drawer.Close(() =>
            {
                if (!hadFocus) return;
                Activate();
                if (_vm.ActiveTab is { } active) _hosts.GetValueOrDefault(active.Id)?.FocusSession();
            });
        }
    }

    /// <summary>
    /// Only an open, visible drawer is moved.
    /// </summary>
    void PlaceDrawer()
    {
        if (_drawer is { IsVisible: true } && _policy.IsOpen)
            _drawer.Place(DrawerBounds());
    }

    /// <summary>
    /// The bounds start at the top-left of SessionPanes, are _treeWidth + 16 units wide and as tall
    /// as the panes. With the default width of 300, the drawer covers the left 316 units.
    /// </summary>
    Rect DrawerBounds()
    {
        var origin = SessionPanes.PointToScreen(new Point(0, 0));
        var bottomRight = SessionPanes.PointToScreen(new Point(_treeWidth.Value + 16, SessionPanes.ActualHeight));
        return new Rect(origin, bottomRight);
    }

    /// <summary>
    /// With no saved placement, the size is capped at 90% of the work area and the window is
    /// centred; a 1920×1040 work area allows at most 1728×936. Otherwise the saved placement is
    /// clamped against the virtual screen spanning all monitors.
    /// </summary>
    void RestorePlacement()
    {
        if (WindowPlacement.Load(App.Paths.WindowPath) is not { } placement)
        {
            var work = SystemParameters.WorkArea;
            Width = Math.Min(Width, work.Width * 0.9);
            Height = Math.Min(Height, work.Height * 0.9);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        var clamped = placement.ClampTo(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        Left = clamped.Left;
        Top = clamped.Top;
        Width = clamped.Width;
        Height = clamped.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Maximize is applied after the normal bounds are set, so restoring the window returns to
        // them.
        if (clamped.Maximized) WindowState = WindowState.Maximized;
        TreeColumn.Width = new GridLength(clamped.TreeWidth);
        _treeWidth = TreeColumn.Width;
        _startAutoHide = clamped.SidebarAutoHide;
        SidePanel.PropertiesHeight = clamped.PropertiesHeight;
    }

    void SavePlacement()
    {
        // Left, Top, Width and Height hold the normal bounds only in the Normal state; when
        // maximized or minimized, RestoreBounds supplies them.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            WindowState == WindowState.Maximized,
            // Docked reads the live column width; auto-hide keeps the docked width we wrote down.
            SidePanel.Visibility == Visibility.Visible && !_vm.SidebarAutoHide ? TreeColumn.ActualWidth : _treeWidth.Value,
            SidePanel.PropertiesHeight,
            _vm.SidebarAutoHide)
            .Save(App.Paths.WindowPath);
    }
}
