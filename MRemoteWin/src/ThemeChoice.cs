namespace MRemoteWin;

/// <summary>The program's colours: the ones Windows uses for apps, or a fixed set.</summary>
public enum ThemeChoice { System, Light, Dark }
