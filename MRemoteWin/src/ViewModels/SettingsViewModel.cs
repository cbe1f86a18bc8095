/*
 * Backs the settings screen. Language and theme edits are written straight through the callbacks
 * in SettingsOptions, and verbose logging is forwarded to LogsViewModel. RestartNeeded tells
 * whether the chosen language differs from the one the app started with.
 */
using System.Globalization;

namespace MRemoteWin.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    readonly SettingsOptions _options;
    readonly LogsViewModel _logs;
    LanguageChoice _language;
    ThemeChoice _theme;

    public SettingsViewModel(SettingsOptions options, LogsViewModel logs)
    {
        _options = options;
        _logs = logs;
        _language = options.Language;
        _theme = options.Theme;
        RestartCommand = new RelayCommand(options.Restart);
    }

    public LanguageChoice Language
    {
        get => _language;
        set
        {
            if (!Set(ref _language, value)) return;
            // Saves only when Set reports a change, then re-raises RestartNeeded because it
            // depends on Language.
            _options.SaveLanguage(value);
            OnPropertyChanged(nameof(RestartNeeded));
        }
    }

    public bool RestartNeeded => Resolve(Language) != Resolve(_options.LanguageAtLaunch);

    /// <summary>
    /// Choices are compared by resolved culture name, so two choices that resolve to the same
    /// culture need no restart. Without a Windows UI culture, the invariant culture is the
    /// fallback.
    /// </summary>
    string Resolve(LanguageChoice choice) =>
        Localization.Resolve(choice, _options.WindowsUi ?? CultureInfo.InvariantCulture).Name;

    public ThemeChoice Theme
    {
        get => _theme;
        set
        {
            if (Set(ref _theme, value)) _options.SetTheme(value);
        }
    }

    public bool Verbose
    {
        get => _logs.Verbose;
        set
        {
            if (_logs.Verbose == value) return;
            _logs.Verbose = value;
            // The change is raised on this object so bindings to Verbose here update.
            OnPropertyChanged(nameof(Verbose));
        }
    }

    public RelayCommand RestartCommand { get; }
}
