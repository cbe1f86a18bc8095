using System.Windows.Controls;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The context menus of the tree, the tabs and the panels, over the view model's commands.</summary>
internal static class ContextMenus
{
    public static ContextMenu Tree(MainViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var entry in new object[]
                 {
                     MainMenu.Item(Strings.MenuOpen, vm.OpenCommand, "Enter"),
                     MainMenu.Item(Strings.MenuOpenNewTab, vm.OpenNewTabCommand, "Ctrl+Enter"),
                     new Separator(),
                     MainMenu.Item(Strings.MenuNewConnection, vm.NewConnectionCommand, "Ctrl+N"),
                     MainMenu.Item(Strings.NewFolder, vm.NewFolderCommand, "Ctrl+Shift+N"),
                     MainMenu.Item(Strings.MenuDuplicate, vm.DuplicateCommand, "Ctrl+D"),
                     MainMenu.Item(Strings.MenuCopy, vm.CopyCommand),
                     MainMenu.Item(Strings.MenuPaste, vm.PasteCommand),
                     MainMenu.Item(Strings.Delete, vm.DeleteCommand, "Del"),
                     MainMenu.Item(Strings.MenuSort, vm.SortCommand),
                     MainMenu.Item(Strings.MenuExpandAll, vm.ExpandAllCommand),
                     MainMenu.Item(Strings.MenuCollapseAll, vm.CollapseAllCommand),
                     new Separator(),
                     MainMenu.Item(Strings.MenuTestConnection, vm.TestConnectionCommand),
                     MainMenu.Item(Strings.MenuFileTransfer, vm.FileTransferCommand),
                     Tools(vm),
                     new Separator(),
                     MainMenu.Item(Strings.MenuExport, vm.ExportCommand),
                 })
            menu.Items.Add(entry);
        return menu;
    }

    /// <summary>The external tools, read when the submenu opens, to run on the selected connection.</summary>
    static MenuItem Tools(MainViewModel vm)
    {
        var tools = MainMenu.Group(Strings.MenuExternalTools, new Separator());
        tools.SubmenuOpened += (_, e) =>
        {
            if (e.OriginalSource != tools) return;
            tools.Items.Clear();
            foreach (var tool in vm.Tools()?.Tools ?? [])
                tools.Items.Add(MainMenu.Item(tool.Name, new RelayCommand(() => vm.RunTool(tool), () => vm.TestConnectionCommand.CanExecute(null))));
            if (tools.Items.Count > 0) tools.Items.Add(new Separator());
            tools.Items.Add(MainMenu.Item(Strings.MenuManageTools, vm.ExternalToolsCommand));
        };
        return tools;
    }

    public static ContextMenu Tab(MainViewModel vm, TabViewModel tab)
    {
        var move = MainMenu.Group(Strings.MenuMoveToPanel);
        foreach (var panel in vm.Panels.Where(p => p != tab.Panel))
            move.Items.Add(MainMenu.Item(panel, new RelayCommand(() => vm.MoveToPanel(tab, panel))));
        move.Items.Add(MainMenu.Item(Strings.NewPanel + "…", new RelayCommand(() => vm.MoveToPanel(tab, null))));
        var menu = new ContextMenu();
        foreach (var entry in new object[]
                 {
                     MainMenu.Item(Strings.Reconnect, new RelayCommand(() => vm.Reconnect(tab))),
                     MainMenu.Item(Strings.Close, new RelayCommand(() => vm.CloseTab(tab))),
                     MainMenu.Item(Strings.MenuCloseOthers, new RelayCommand(() => vm.CloseOthers(tab))),
                     move,
                 })
            menu.Items.Add(entry);
        return menu;
    }

    public static ContextMenu Panel(MainViewModel vm, string panel)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MainMenu.Item(Strings.RenamePanel, new RelayCommand(() => vm.RenamePanel(panel))));
        menu.Items.Add(MainMenu.Item(Strings.ClosePanel, new RelayCommand(() => vm.ClosePanel(panel))));
        menu.Items.Add(MainMenu.Item(Strings.NewPanel, vm.NewPanelCommand));
        return menu;
    }
}
