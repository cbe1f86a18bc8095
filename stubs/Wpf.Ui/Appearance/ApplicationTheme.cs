// Stand-in for Wpf.Ui's ApplicationTheme (the library is not served by the package registry).
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light }
