/*
 * Bundles the start-up language and theme state with the callbacks the settings screen uses to
 * save, apply and restart.
 */
using System.Globalization;

namespace MRemoteWin.ViewModels;

public sealed record SettingsOptions(
    LanguageChoice Language,
    LanguageChoice LanguageAtLaunch,
    Action<LanguageChoice> SaveLanguage,
    ThemeChoice Theme,
    Action<ThemeChoice> SetTheme,
    Action Restart,
    CultureInfo? WindowsUi = null);
