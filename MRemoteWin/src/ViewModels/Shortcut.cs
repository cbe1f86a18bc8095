using System.Windows.Input;

namespace MRemoteWin.ViewModels;

/// <summary>A key the window binds to one of the view model's commands.</summary>
public sealed record Shortcut(ICommand Command, Key Key, ModifierKeys Modifiers);
