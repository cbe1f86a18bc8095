using System.Windows.Input;

namespace MRemoteWin.ViewModels;

/// <summary>The commands of the window's menus and their keyboard shortcuts.</summary>
public sealed partial class MainViewModel
{
    public IReadOnlyList<Shortcut> Shortcuts { get; private set; } = [];

    public RelayCommand CloseTabCommand { get; private set; } = null!;

    void CreateCommands()
    {
        CloseTabCommand = new RelayCommand(() => { if (ActiveTab is { } tab) CloseTab(tab); }, () => ActiveTab is not null);
        Shortcuts =
        [
            new(CloseTabCommand, Key.W, ModifierKeys.Control),
        ];
    }
}
