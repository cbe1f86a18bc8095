/*
 * Sets the UI culture from the saved choice and the Windows language, and can start the program
 * again on exit using RelaunchOnExit and RelaunchStart.
 */
using System.Diagnostics;
using System.Globalization;

namespace MRemoteWin;

internal static class Localization
{
    public static LanguageChoice AtLaunch { get; private set; }

    public static bool RelaunchOnExit { get; set; }

    /// <summary>
    /// An explicit choice wins. Any other choice falls back to Windows, so a Windows UI of tr-TR
    /// gives Turkish and de-DE gives English.
    /// </summary>
    public static CultureInfo Resolve(LanguageChoice choice, CultureInfo windowsUi) => choice switch
    {
        LanguageChoice.Turkish => Turkish,
        LanguageChoice.English => English,
        _ => windowsUi.TwoLetterISOLanguageName == "tr" ? Turkish : English
    };

    public static CultureInfo WindowsUi { get; private set; } = CultureInfo.CurrentUICulture;

    public static void Apply(LanguageChoice choice)
    {
        AtLaunch = choice;
        // This is read before CurrentUICulture is overwritten below, which keeps the Windows
        // culture.
        WindowsUi = CultureInfo.CurrentUICulture;
        var culture = Resolve(choice, CultureInfo.CurrentUICulture);
        CultureInfo.CurrentUICulture = culture;
        // The culture is also set as the default, so threads started later use it.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    public static void RelaunchIfRequested()
    {
        if (!RelaunchOnExit || Environment.ProcessPath is not { } processPath)
        {
            return;
        }

        Process.Start(RelaunchStart(processPath, Environment.GetCommandLineArgs()[0]));
    }

    public static ProcessStartInfo RelaunchStart(string processPath, string entryPath)
    {
        var start = new ProcessStartInfo(processPath) { UseShellExecute = false };
        // Under the dotnet host the entry path must be passed again, while a standalone executable
        // gets no arguments.
        if (Path.GetFileNameWithoutExtension(processPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add(entryPath);
        }

        return start;
    }

    private static readonly CultureInfo Turkish = new("tr-TR");
    private static readonly CultureInfo English = new("en-US");
}
