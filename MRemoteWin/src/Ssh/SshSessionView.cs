/*
 * Runs the bundled ssh.exe under a pseudo-console and shows it in a terminal control, starting
 * only once the terminal reports it is ready with its size. Keystrokes go to the console's input
 * as UTF-8, while a background task decodes console output and posts it to the terminal's
 * dispatcher. ssh writes its log to a temporary file that is tailed line by line, and non-debug
 * lines also appear in the terminal. Password prompts are answered through an ask-pass server
 * whose pipe name goes into the environment built for ssh. Process exit and Dispose both end in
 * Cleanup, which releases the tail, console, ask-pass server and log file.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Terminal;
using MRemoteWin.Views;

namespace MRemoteWin.Ssh;

/// <summary>
/// An ssh connection shown in a full-size terminal: the real ssh.exe runs under a pseudo-console,
/// and its log file is followed so that the reason a connection failed is shown as well.
/// </summary>
internal sealed class SshSessionView : ISessionView
{
    private readonly TerminalView _terminal = new();
    /// <summary>
    /// One decoder is kept across reads so that a UTF-8 sequence split between two reads is
    /// completed on the next read.
    /// </summary>
    private readonly System.Text.Decoder _decoder = System.Text.Encoding.UTF8.GetDecoder();
    private readonly Session _session;

    private PseudoConsole? _console;
    private AskPassServer? _askPass;
    private LogTail? _tail;
    private string? _logFile;
    private bool _started;
    private bool _disposed;

    public SshSessionView(Session session)
    {
        _session = session;
        _terminal.Input += OnInput;
        // Resizes before the console exists, or after Cleanup clears it, are ignored.
        _terminal.Resized += (cols, rows) => _console?.Resize((short)cols, (short)rows);
        _terminal.Failed += message => _session.Fail(message);
    }

    public FrameworkElement Element => _terminal;

    /// <summary>
    /// Connect only subscribes; the process starts when the terminal raises Ready with its column
    /// and row count.
    /// </summary>
    public void Connect() => _terminal.Ready += Start;

    private void Start(int cols, int rows)
    {
        // _started keeps Start to a single run even if Ready fires again, and _disposed stops a
        // start after the view was closed.
        if (_started || _disposed)
            return;
        _started = true;

        var ssh = Path.Combine(AppContext.BaseDirectory, "ssh", "ssh.exe");
        var askPass = Path.Combine(AppContext.BaseDirectory, "mrm-askpass.exe");
        if (!File.Exists(ssh) || !File.Exists(askPass))
        {
            _session.Fail(Strings.SshMissing);
            return;
        }

        _logFile = Path.Combine(Path.GetTempPath(), $"mrm-ssh-{Guid.NewGuid():N}.log");
        // Every failure path from here on calls Cleanup, which deletes this file.
        File.WriteAllText(_logFile, "");

        var launch = SshLaunch.Create(
            _session.Connection,
            _session.Credentials.Username,
            _logFile,
            AppLog.Verbose);
        if (launch is null)
        {
            Cleanup();
            _session.Fail(Strings.SshBadHost);
            return;
        }

        // The stored password is never typed into a jump host's prompt.
        var responder = AskPassResponder.ForConnection(_session.Connection.Ssh, () => _session.Credentials.Password, AskUser);
        _askPass = new AskPassServer(responder.AnswerAsync);

        var environment = SshLaunch.BuildEnvironment(
            Environment.GetEnvironmentVariables()
                .Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "", StringComparer.OrdinalIgnoreCase),
            askPass,
            _askPass.PipeName);

        try
        {
            _console = PseudoConsole.Start(
                SshLaunch.CommandLine(ssh, launch.Arguments),
                SshLaunch.EnvironmentBlock(environment),
                (short)cols,
                (short)rows);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Cleanup();
            _session.Fail(string.Format(Strings.SshStartFailed, e.Message));
            return;
        }

        _tail = new LogTail(_logFile, OnLogLine);
        // The reader and exit watcher get this exact console, so WatchExit can tell whether it is
        // still current.
        var console = _console;
        _ = Task.Run(() => ReadOutput(console));
        _ = WatchExit(console);

        _session.SetState(SessionState.Connected);
        _terminal.FocusTerminal();
    }

    private Task<string> AskUser(AskPassQuestion question) =>
        _terminal.Dispatcher
            .InvokeAsync(() => AskPassDialog.Ask(Window.GetWindow(_terminal), _session.Title, question))
            .Task;
                
    private void ReadOutput(PseudoConsole console)
    {
        var bytes = new byte[8192];
        // The char buffer is twice the byte buffer, so one read's decoded text always fits.
        var chars = new char[16384];
        // The loop ends on a zero-byte read, or when Cleanup disposes the console and the read
        // throws.
        try
        {
            int read;
            while ((read = console.Output.Read(bytes, 0, bytes.Length)) > 0)
            {
                var n = _decoder.GetChars(bytes, 0, read, chars, 0);
                var text = new string(chars, 0, n);
                _ = _terminal.Dispatcher.InvokeAsync(() => _terminal.Write(text));
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnInput(string data)
    {
        // Input typed before the console starts or after Cleanup is dropped.
        if (_console is null)
            return;
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(data);
            _console.Input.Write(bytes, 0, bytes.Length);
            _console.Input.Flush();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    private void OnLogLine(string line)
    {
        if (line.Length == 0)
            return;
        var level = SshLog.Classify(line);
        AppLog.Store.Add(level, LogSource.Ssh, line, _session.Connection.Id, _session.Connection.Name);
        // Every non-empty line goes to the app log, but debug lines are not shown in the terminal.
        if (level == LogLevel.Debug)
            return;
        _ = _terminal.Dispatcher.InvokeAsync(() => _terminal.Write("\r\n" + line + "\r\n"));
    }

    private async Task WatchExit(PseudoConsole console)
    {
        var code = await console.Exited;
        await _terminal.Dispatcher.InvokeAsync(() =>
        {
            // Skipped when the view was disposed or Cleanup already ran, since _console then no
            // longer matches.
            if (_disposed || console != _console)
                return;
            Cleanup();
            // Exit 255 becomes a disconnect with a failure message; 0 a plain disconnect; any
            // other code, say 1, is printed and closes the session.
            if (code == 255)
                _session.SetState(SessionState.Disconnected(string.Format(Strings.SshExitFailure, code)));
            else if (code == 0)
                _session.SetState(SessionState.Disconnected());
            else
            {
                var detail = string.Format(Strings.SshRemoteExit, code);
                _terminal.Write($"\r\n[{detail}]\r\n");
                _session.SetState(SessionState.Closed(detail));
            }
        });
    }

    private void Cleanup()
    {
        _tail?.Dispose();
        _tail = null;
        _console?.Dispose();
        _console = null;
        // The ask-pass server's async dispose is started but not awaited.
        _ = _askPass?.DisposeAsync().AsTask();
        _askPass = null;
        if (_logFile is not null)
        {
            try { File.Delete(_logFile); }
            catch (IOException) { }
            _logFile = null;
        }
    }

    public void FocusSession() => _terminal.FocusTerminal();

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Cleanup();
        _terminal.Dispose();
    }
}
