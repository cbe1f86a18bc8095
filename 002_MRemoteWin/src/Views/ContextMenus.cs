using System.Windows.Controls;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The context menus of the tree, the tabs and the panels, over the view model's commands.</summary>
internal static class ContextMenus
{
    public static ContextMenu Tab(MainViewModel vm, TabViewModel tab)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MainMenu.Item(Strings.Close, new RelayCommand(() => vm.CloseTab(tab))));
        return menu;
    }

    public static ContextMenu? Panel(MainViewModel vm, string panel) => null;
}
