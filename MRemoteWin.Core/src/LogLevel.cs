/*
 * Log severities, with ordinals rising from Debug to Error, and the sources a log entry can come
 * from.
 */
namespace MRemoteWin.Core;

public enum LogLevel { Debug, Info, Warning, Error }
public enum LogSource { App, Rdp, Ssh }
