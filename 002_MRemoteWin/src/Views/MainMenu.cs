using System.Windows.Controls;
using System.Windows.Input;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The title row's main menu over the view model's commands.</summary>
internal static class MainMenu
{
    public static ContextMenu Build(MainViewModel vm, Action exit)
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item(Strings.MenuSettings, vm.SettingsCommand));
        menu.Items.Add(Item(Strings.MenuCheckUpdates, vm.CheckUpdatesCommand));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.Exit, new RelayCommand(exit)));
        return menu;
    }

    public static MenuItem Item(string header, ICommand command, string? gesture = null) =>
        new() { Header = header, Command = command, InputGestureText = gesture ?? "" };
}
