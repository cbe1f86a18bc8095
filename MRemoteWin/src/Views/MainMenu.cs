using System.Windows.Controls;
using System.Windows.Input;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The title row's main menu over the view model's commands.</summary>
internal static class MainMenu
{
    public static ContextMenu Build(MainViewModel vm, Action exit)
    {
        var file = Group(Strings.MenuFile,
            Item(Strings.MenuNewFile, vm.NewFileCommand),
            Item(Strings.MenuOpenFile, vm.OpenFileCommand, "Ctrl+O"),
            Recent(vm),
            Item(Strings.Save, vm.SaveCommand, "Ctrl+S"),
            Item(Strings.MenuSaveAs, vm.SaveAsCommand, "Ctrl+Shift+S"),
            new Separator(),
            Item(Strings.MenuImportFile, vm.ImportFileCommand),
            Item(Strings.MenuExport, vm.ExportCommand),
            Item(Strings.MenuImportConfCons, vm.ImportConfConsCommand),
            Item(Strings.MenuRefreshPasswords, vm.RefreshPasswordsCommand),
            new Separator(),
            Item(Strings.MenuRestoreConnections, vm.RestoreConnectionsCommand),
            Item(Strings.MenuRestoreVault, vm.RestoreVaultCommand),
            Item(Strings.MenuBackupConnections, vm.BackupConnectionsCommand),
            Item(Strings.MenuBackupVault, vm.BackupVaultCommand));
        var edit = Group(Strings.MenuEdit,
            Item(Strings.MenuNewConnection, vm.NewConnectionCommand, "Ctrl+N"),
            Item(Strings.NewFolder, vm.NewFolderCommand, "Ctrl+Shift+N"),
            Item(Strings.MenuUndo, vm.UndoCommand, "Ctrl+Z"),
            Item(Strings.MenuRedo, vm.RedoCommand, "Ctrl+Y"));
        var vault = Group(Strings.MenuVault,
            Item(Strings.MenuCreateVault, vm.CreateVaultCommand),
            Item(Strings.MenuUnlockVault, vm.UnlockVaultCommand),
            Item(Strings.MenuChangeMasterPassword, vm.ChangeMasterPasswordCommand),
            Item(Strings.MenuLockVault, vm.LockVaultCommand));
        var sessions = Group(Strings.MenuSessions,
            Item(Strings.Reconnect, vm.ReconnectCommand, "F5"),
            Item(Strings.MenuReconnectAll, vm.ReconnectAllCommand),
            Item(Strings.MenuNextTab, vm.NextTabCommand, "Ctrl+Tab"),
            Item(Strings.MenuPreviousTab, vm.PreviousTabCommand, "Ctrl+Shift+Tab"),
            Item(Strings.Close, vm.CloseTabCommand, "Ctrl+W"),
            Item(Strings.NewPanel, vm.NewPanelCommand),
            Item(Strings.MenuNextPanel, vm.NextPanelCommand, "Ctrl+PageDown"),
            Item(Strings.MenuPreviousPanel, vm.PreviousPanelCommand, "Ctrl+PageUp"));
        var menu = new ContextMenu();
        foreach (var entry in new object[]
                 {
                     file, edit, vault, sessions, new Separator(),
                     Item(Strings.MenuManageTools, vm.ExternalToolsCommand),
                     Item(Strings.MenuSettings, vm.SettingsCommand),
                     Item(Strings.MenuCheckUpdates, vm.CheckUpdatesCommand),
                     new Separator(),
                     Item(Strings.Exit, new RelayCommand(exit)),
                 })
            menu.Items.Add(entry);
        return menu;
    }

    static MenuItem Recent(MainViewModel vm)
    {
        var recent = new MenuItem { Header = Strings.MenuRecentFiles, IsEnabled = vm.RecentFiles.Count > 0 };
        foreach (var path in vm.RecentFiles)
            recent.Items.Add(Item(path, new RelayCommand(() => vm.OpenRecent(path))));
        return recent;
    }

    public static MenuItem Group(string header, params object[] items)
    {
        var group = new MenuItem { Header = header };
        foreach (var item in items) group.Items.Add(item);
        return group;
    }

    public static MenuItem Item(string header, ICommand command, string? gesture = null) =>
        new() { Header = header, Command = command, InputGestureText = gesture ?? "" };
}
