/*
 * Builds the window's commands in CreateCommands, which must run before any command property is
 * read, since they all start out null. Most commands act on the tree's selected item through
 * Store, then call Focus so the tree and the properties area show the item they made or changed.
 * Their can-execute lambdas read Store, the vault and the tab state. Password writes go through
 * EnsureVaultForWrite and file commands through WithFile, which keeps the recent list current.
 * confCons imports go through ReadConfCons, which asks again for a password until the import
 * succeeds or the user cancels.
 */
using System.Windows.Input;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>The commands of the window's menus, the properties area, and their keyboard shortcuts.</summary>
public sealed partial class MainViewModel
{
    public IReadOnlyList<Shortcut> Shortcuts { get; private set; } = [];

    public PropertiesViewModel Properties { get; private set; } = null!;

    /// <summary>
    /// Null when nothing is selected; commands that use Selected!.Value are enabled only while it
    /// is set.
    /// </summary>
    Guid? Selected => Tree.Selected?.Id;

    public RelayCommand OpenNewTabCommand { get; private set; } = null!;
    public RelayCommand NewConnectionCommand { get; private set; } = null!;
    public RelayCommand NewFolderCommand { get; private set; } = null!;
    public RelayCommand DeleteCommand { get; private set; } = null!;
    public RelayCommand DuplicateCommand { get; private set; } = null!;
    public RelayCommand CopyCommand { get; private set; } = null!;
    public RelayCommand PasteCommand { get; private set; } = null!;
    public RelayCommand SortCommand { get; private set; } = null!;
    public RelayCommand UndoCommand { get; private set; } = null!;
    public RelayCommand RedoCommand { get; private set; } = null!;
    public RelayCommand NewFileCommand { get; private set; } = null!;
    public RelayCommand OpenFileCommand { get; private set; } = null!;
    public RelayCommand SaveCommand { get; private set; } = null!;
    public RelayCommand SaveAsCommand { get; private set; } = null!;
    public RelayCommand ImportFileCommand { get; private set; } = null!;
    public RelayCommand ExportCommand { get; private set; } = null!;
    public RelayCommand ImportConfConsCommand { get; private set; } = null!;
    public RelayCommand RefreshPasswordsCommand { get; private set; } = null!;
    public RelayCommand RestoreConnectionsCommand { get; private set; } = null!;
    public RelayCommand RestoreVaultCommand { get; private set; } = null!;
    public RelayCommand BackupConnectionsCommand { get; private set; } = null!;
    public RelayCommand BackupVaultCommand { get; private set; } = null!;
    public RelayCommand ExpandAllCommand { get; private set; } = null!;
    public RelayCommand CollapseAllCommand { get; private set; } = null!;
    public RelayCommand CreateVaultCommand { get; private set; } = null!;
    public RelayCommand UnlockVaultCommand { get; private set; } = null!;
    public RelayCommand ChangeMasterPasswordCommand { get; private set; } = null!;
    public RelayCommand LockVaultCommand { get; private set; } = null!;
    public RelayCommand CloseTabCommand { get; private set; } = null!;
    public RelayCommand ReconnectCommand { get; private set; } = null!;
    public RelayCommand ReconnectAllCommand { get; private set; } = null!;
    public RelayCommand NextTabCommand { get; private set; } = null!;
    public RelayCommand PreviousTabCommand { get; private set; } = null!;
    public RelayCommand NewPanelCommand { get; private set; } = null!;
    public RelayCommand NextPanelCommand { get; private set; } = null!;
    public RelayCommand PreviousPanelCommand { get; private set; } = null!;

    /// <summary>The connection files opened before, for the File menu.</summary>
    public IReadOnlyList<string> RecentFiles => _history.Recent;

    void CreateCommands()
    {
        Properties = new PropertiesViewModel(Store, EnsureVaultForWrite);
        CreateToolCommands();
        // The properties area follows the selection, and it also reloads after the store reloads,
        // when the same id may hold different data.
        Tree.SelectionChanged += () => Properties.Load(Selected);
        Store.Reloaded += () => Properties.Load(Selected);

        // Opening in a new tab is enabled only for a connection, not for a folder.
        OpenNewTabCommand = new RelayCommand(() => Open(Selected, newTab: true), () => Tree.Selected is { IsFolder: false });
        NewConnectionCommand = new RelayCommand(() => Focus(Store.Create(new ConnectionItem(Strings.NewConnection, ConnectionProtocol.Ssh), Selected)));
        NewFolderCommand = new RelayCommand(NewFolder);
        DeleteCommand = new RelayCommand(Delete, () => Selected is not null);
        DuplicateCommand = new RelayCommand(() => Focus(Store.Duplicate(Selected!.Value)), () => Selected is not null);
        CopyCommand = new RelayCommand(() => Store.Copy([Selected!.Value]), () => Selected is not null);
        // Paste focuses the first pasted item, or nothing when the result is empty.
        PasteCommand = new RelayCommand(() => Focus(Store.Paste(Selected) is [var first, ..] ? first : null), () => Store.CanPaste);
        // Sorts one folder level only, the folder Store.TargetFolder picks for the selection.
        SortCommand = new RelayCommand(() => Store.Sort(Store.TargetFolder(Selected), recursive: false));
        UndoCommand = new RelayCommand(() => Focus(Store.Undo()), () => Store.CanUndo);
        RedoCommand = new RelayCommand(() => Focus(Store.Redo()), () => Store.CanRedo);
        ExpandAllCommand = new RelayCommand(() => Store.SetExpandedMany(ConnectionTree.AllIds(Store.Items), true));
        CollapseAllCommand = new RelayCommand(() => Store.SetExpandedMany(ConnectionTree.AllIds(Store.Items), false));

        NewFileCommand = new RelayCommand(() => WithFile(_dialogs.SaveFile(Strings.NewFileName), Store.CreateFile));
        OpenFileCommand = new RelayCommand(() => WithFile(_dialogs.OpenFile(), Store.Open));
        SaveCommand = new RelayCommand(Store.SaveNow);
        SaveAsCommand = new RelayCommand(() => WithFile(_dialogs.SaveFile(Store.DisplayName), Store.SaveAs));
        ImportFileCommand = new RelayCommand(() =>
        {
            if (_dialogs.OpenFile() is { } path) Focus(Store.ImportFile(path));
        });
        ExportCommand = new RelayCommand(() =>
        {
            // The export file is named after the selected item. With nothing selected, or an id
            // that no longer resolves, it takes the file's display name.
            var name = Selected is { } id ? Store.Item(id)?.Name ?? Store.DisplayName : Store.DisplayName;
            if (_dialogs.SaveFile(name) is { } path) Store.Export(Selected, path);
        });
        ImportConfConsCommand = new RelayCommand(() =>
        {
            // A cancelled file or password prompt ends here. Passwords in the file need an open
            // vault before anything is imported, and refusing the vault cancels the whole import.
            if (ReadConfCons() is not ({ } result, { } name)) return;
            if (result.Passwords.Count > 0 && !EnsureVaultForWrite()) return;
            Focus(Store.ImportConfCons(result, name));
            // Entries that could not be imported are listed afterwards, one per line.
            if (result.Skipped.Count > 0) _dialogs.Info(Strings.ImportTitle, string.Format(Strings.ImportSkipped, string.Join("\n", result.Skipped)));
        });
        RefreshPasswordsCommand = new RelayCommand(() =>
        {
            // Refreshing asks for the vault even when the file holds no passwords, and puts what
            // Store.RefreshPasswords returns into the message.
            if (ReadConfCons() is not ({ } result, _) || !EnsureVaultForWrite()) return;
            _dialogs.Info(Strings.ImportTitle, string.Format(Strings.PasswordsRefreshed, Store.RefreshPasswords(result)));
        });
        RestoreConnectionsCommand = new RelayCommand(RestoreConnections);
        // Restoring the vault is offered only when a vault backup exists; restoring connections
        // checks for backups when it runs.
        RestoreVaultCommand = new RelayCommand(RestoreVault, () => Store.Backups.List(Store.Paths.VaultPath).Count > 0);
        BackupConnectionsCommand = new RelayCommand(() => Backup(vault: false));
        BackupVaultCommand = new RelayCommand(() => Backup(vault: true), () => Store.Vault.Exists);

        // The vault commands follow its state: create when there is no vault, unlock when it
        // exists but is locked, change and lock while it is unlocked.
        CreateVaultCommand = new RelayCommand(() => _dialogs.Vault(VaultPromptMode.Create), () => !Store.Vault.Exists);
        UnlockVaultCommand = new RelayCommand(() => _dialogs.Vault(VaultPromptMode.Unlock), () => Store.Vault.Exists && !Store.VaultUnlocked);
        ChangeMasterPasswordCommand = new RelayCommand(() => _dialogs.Vault(VaultPromptMode.Change), () => Store.VaultUnlocked);
        LockVaultCommand = new RelayCommand(Store.LockVault, () => Store.VaultUnlocked);

        // The tab commands act on the active tab. ReconnectAll and tab cycling need at least one
        // tab, and panel cycling at least two panels.
        CloseTabCommand = new RelayCommand(() => CloseTab(ActiveTab!), () => ActiveTab is not null);
        ReconnectCommand = new RelayCommand(() => Sessions.Reconnect(ActiveTab!.Id), () => ActiveTab is not null);
        ReconnectAllCommand = new RelayCommand(Sessions.ReconnectAll, () => HasTabs);
        NextTabCommand = new RelayCommand(() => Sessions.SelectNext(1), () => HasTabs);
        PreviousTabCommand = new RelayCommand(() => Sessions.SelectNext(-1), () => HasTabs);
        NewPanelCommand = new RelayCommand(() => Sessions.NewPanel());
        NextPanelCommand = new RelayCommand(() => Sessions.SelectNextPanel(1), () => Panels.Count > 1);
        PreviousPanelCommand = new RelayCommand(() => Sessions.SelectNextPanel(-1), () => Panels.Count > 1);

        // Ctrl+Tab and Ctrl+PageUp/PageDown here are keys TerminalView leaves unhandled.
        Shortcuts =
        [
            new(NewConnectionCommand, Key.N, ModifierKeys.Control),
            new(NewFolderCommand, Key.N, ModifierKeys.Control | ModifierKeys.Shift),
            new(OpenFileCommand, Key.O, ModifierKeys.Control),
            new(SaveCommand, Key.S, ModifierKeys.Control),
            new(SaveAsCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift),
            new(UndoCommand, Key.Z, ModifierKeys.Control),
            new(RedoCommand, Key.Y, ModifierKeys.Control),
            new(DuplicateCommand, Key.D, ModifierKeys.Control),
            new(DeleteCommand, Key.Delete, ModifierKeys.None),
            new(CloseTabCommand, Key.W, ModifierKeys.Control),
            new(ReconnectCommand, Key.F5, ModifierKeys.None),
            new(NextTabCommand, Key.Tab, ModifierKeys.Control),
            new(PreviousTabCommand, Key.Tab, ModifierKeys.Control | ModifierKeys.Shift),
            new(NextPanelCommand, Key.PageDown, ModifierKeys.Control),
            new(PreviousPanelCommand, Key.PageUp, ModifierKeys.Control),
        ];
    }

    void Focus(Guid? id)
    {
        // A null id, as from a cancelled or empty operation, changes nothing.
        if (id is not { } value) return;
        Tree.Select(value);
        Properties.Load(value);
    }

    void NewFolder()
    {
        // A cancelled dialog, an empty name or a name of only spaces creates nothing, and the name
        // is stored trimmed.
        if (_dialogs.Text(Strings.NewFolder, Strings.NewFolderPrompt, Strings.NewFolder) is { Length: > 0 } name && name.Trim().Length > 0)
            Focus(Store.Create(ConnectionItem.Folder(name.Trim()), Selected));
    }

    void Delete()
    {
        if (Selected is not { } id || Store.Item(id) is not { } item) return;
        // The item is deleted only when the first choice, Delete, is picked.
        if (_dialogs.Choose(Strings.DeleteTitle, string.Format(Strings.DeleteMessage, item.Name), Strings.Delete, Strings.Cancel) == 0)
            Store.Delete(id);
    }

    /// <summary>Opens, creates or saves a file picked by the user, and remembers it.</summary>
    public void OpenRecent(string path) => WithFile(path, Store.Open, forgetOnFailure: true);

    void WithFile(string? path, Func<string, bool> use, bool forgetOnFailure = false)
    {
        if (path is null) return;
        // The history remembers Store.FilePath as it stands after the call, not the path passed
        // in. A failing path is forgotten only when forgetOnFailure is set, as for the recent
        // list.
        if (use(path)) _history.Remember(Store.FilePath);
        else if (forgetOnFailure) _history.Forget(path);
        // RecentFiles is raised after every attempt, failed ones included.
        OnPropertyChanged(nameof(RecentFiles));
    }

    /// <summary>A vault to write passwords into: created or unlocked first when needed.</summary>
    bool EnsureVaultForWrite()
    {
        if (Store.VaultUnlocked) return true;
        // Both must hold: the prompt must succeed, and the store must then report the vault
        // unlocked.
        return _dialogs.Vault(Store.Vault.Exists ? VaultPromptMode.Unlock : VaultPromptMode.Create) && Store.VaultUnlocked;
    }

    /// <summary>Reads a confCons.xml file the user picks, asking its master password when it has one.</summary>
    (ConfConsImportResult? Result, string? Name) ReadConfCons()
    {
        // Returns (null, null) when the file or password prompt is cancelled or the import fails
        // with any other error.
        if (_dialogs.OpenFile(Strings.ConfConsFilter) is not { } path) return (null, null);
        var importer = new ConfConsImporter();
        string? password = null;
        // Starts with no password. Each PasswordRequired or WrongPassword failure asks again,
        // adding the wrong-password message after a bad one, until the import succeeds or the
        // prompt is cancelled.
        while (true)
        {
            try
            {
                return (importer.ImportFile(path, password), Path.GetFileName(path));
            }
            catch (ConfConsImportException e) when (e.Kind is ConfConsImportErrorKind.PasswordRequired or ConfConsImportErrorKind.WrongPassword)
            {
                var prompt = e.Kind == ConfConsImportErrorKind.WrongPassword ? CoreStrings.WrongMasterPassword + "\n" + Strings.ConfConsPassword : Strings.ConfConsPassword;
                if (_dialogs.Secret(Strings.ImportTitle, prompt) is not { } typed) return (null, null);
                password = typed;
            }
            catch (ConfConsImportException e)
            {
                // Any other import error is shown and ends the attempt.
                _dialogs.Error(e.Message);
                return (null, null);
            }
        }
    }

    void RestoreConnections()
    {
        var versions = Store.Backups.List(Store.FilePath);
        // With no backups the user is told so instead of seeing an empty pick list.
        if (versions.Count == 0)
        {
            _dialogs.Info(Strings.RestoreTitle, Strings.RestoreNone);
            return;
        }
        if (_dialogs.Pick(Strings.RestoreTitle, Strings.RestoreConnectionsPrompt, versions.Select(Describe).ToList()) is not { } index) return;
        try
        {
            Store.RestoreConnections(versions[index].Id);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or ConnectionFileException)
        {
            _dialogs.Error(e.Message);
        }
    }

    void RestoreVault()
    {
        var versions = Store.Backups.List(Store.Paths.VaultPath);
        // The command is enabled only while vault backups exist, so the list holds at least one
        // version.
        if (_dialogs.Pick(Strings.RestoreTitle, Strings.RestoreVaultPrompt, versions.Select(Describe).ToList()) is not { } index) return;
        // A password is asked after the pick. A wrong one shows the wrong-password message, and
        // any other vault error the corrupt message.
        if (_dialogs.Secret(Strings.RestoreTitle, Strings.RestoreVaultPassword) is not { } password) return;
        try
        {
            Store.RestoreVault(versions[index].Id, password);
        }
        catch (PasswordVaultException e)
        {
            _dialogs.Error(e.Error == VaultError.WrongPassword ? Strings.VaultWrongPassword : Strings.VaultCorrupt);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _dialogs.Error(e.Message);
        }
    }

    void Backup(bool vault)
    {
        try
        {
            // A null result from CreateBackup is reported as no backup made.
            _dialogs.Info(Strings.BackupTitle, Store.CreateBackup(vault) is { } version ? string.Format(Strings.BackupMade, Describe(version)) : Strings.BackupNone);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _dialogs.Error(e.Message);
        }
    }

    /// <summary>
    /// Shows the time in local time and the size in bytes with digit grouping, so 1234567 bytes
    /// reads as 1,234,567 B under a culture that groups with commas.
    /// </summary>
    static string Describe(BackupVersion version) => $"{version.Created.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ({version.Size:N0} B)";

    // ---- tabs and panels ---------------------------------------------------------------------

    public void CloseOthers(TabViewModel tab) => Sessions.CloseOthers(tab.Id);

    public void Reconnect(TabViewModel tab) => Sessions.Reconnect(tab.Id);

    public void MoveToPanel(TabViewModel tab, string? panel)
    {
        // A null panel means a new one: its name is asked, and a cancelled prompt moves nothing.
        panel ??= _dialogs.Text(Strings.NewPanel, Strings.PanelNamePrompt, "");
        if (panel is not null) Sessions.MoveToPanel(tab.Id, panel);
    }

    public void RenamePanel(string panel)
    {
        if (_dialogs.Text(Strings.RenamePanel, Strings.PanelNamePrompt, panel) is { } name) Sessions.RenamePanel(panel, name);
    }

    public void ClosePanel(string panel)
    {
        var open = Sessions.SessionsIn(panel).Count;
        // A panel with no open sessions closes without asking.
        if (open == 0 || _dialogs.Choose(Strings.ClosePanel, string.Format(Strings.ClosePanelMessage, panel, open), Strings.Close, Strings.Cancel) == 0)
            Sessions.ClosePanel(panel);
    }

    /// <summary>Moves a connection dropped on the tree: into a folder, before a connection, or to the end of the top level.</summary>
    public void Drop(Guid id, Guid? target)
    {
        // Dropping an item on itself does nothing; dropping on empty space appends it to the top
        // level.
        if (target == id) return;
        if (target is not { } targetId)
        {
            Store.MoveTo(id, null, Store.Items.Count);
            return;
        }
        var path = ConnectionTree.Path(Store.Items, targetId);
        // A target that is no longer in the tree is ignored.
        if (path.Count == 0) return;
        var node = path[^1];
        // A folder target takes the item as its last child.
        if (node.IsFolder)
        {
            Store.MoveTo(id, node.Id, node.Children?.Count ?? 0);
            return;
        }
        // Otherwise the item goes into the target's parent, or the top level, at the target's own
        // index.
        var parent = path.Count > 1 ? path[^2] : null;
        var siblings = parent?.Children ?? Store.Items;
        Store.MoveTo(id, parent?.Id, siblings.IndexOf(node));
    }
}
