namespace MRemoteWin.Core;

/// <summary>A program the user runs against a connection; arguments may hold placeholders.</summary>
public sealed record ExternalTool(Guid Id, string Name, string Executable, string[] Arguments);
