namespace MRemoteWin;

/// <summary>The program's language: the one Windows uses, or a fixed one.</summary>
public enum LanguageChoice { System, Turkish, English }
