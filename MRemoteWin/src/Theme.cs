/*
 * Holds the chosen theme in Choice and applies it through the WPF UI theme manager. Initialize
 * must run first: it reads the choice and remembers the settings path. After that, Set also writes
 * the choice back by loading the settings and saving a copy with only Theme changed.
 */
using Wpf.Ui.Appearance;

namespace MRemoteWin;

/// <summary>Applies the theme kept in the settings, and changes it.</summary>
public static class Theme
{
    private static string? _settingsPath;

    public static ThemeChoice Choice { get; private set; }

    public static void Initialize(string settingsPath)
    {
        _settingsPath = settingsPath;
        Choice = AppSettings.Load(settingsPath).Theme;
        Apply(Choice);
    }

    public static void Set(ThemeChoice choice)
    {
        Choice = choice;
        Apply(choice);
        if (_settingsPath is null) return;
        (AppSettings.Load(_settingsPath) with { Theme = choice }).Save(_settingsPath);
    }

    private static void Apply(ThemeChoice choice)
    {
        if (choice == ThemeChoice.System) ApplicationThemeManager.ApplySystemTheme();
        else ApplicationThemeManager.Apply(choice == ThemeChoice.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light);
    }
}
