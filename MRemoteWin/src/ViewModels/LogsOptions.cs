using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>How the logs pane reaches the window's thread and the log settings.</summary>
/// <param name="dispatch">Runs a refresh on the window's thread, after the work at hand.</param>
public sealed class LogsOptions(
    Action<Action> dispatch,
    LogLevel initialFilter,
    bool initialVerbose,
    Action<LogLevel> setFilter,
    Action<bool> setVerbose,
    Func<LogExportInfo> export)
{
    public Action<Action> Dispatch { get; } = dispatch;
    public LogLevel InitialFilter { get; } = initialFilter;
    public bool InitialVerbose { get; } = initialVerbose;
    public Action<LogLevel> SetFilter { get; } = setFilter;
    public Action<bool> SetVerbose { get; } = setVerbose;
    public Func<LogExportInfo> Export { get; } = export;
}
