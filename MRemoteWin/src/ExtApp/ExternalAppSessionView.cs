using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.ViewModels;
using MRemoteWin.Views;

namespace MRemoteWin.ExtApp;

/// <summary>
/// An external-program connection: the external tool that the connection names runs on it, as the
/// tools menu runs one. A connection file can name any program, so its command line is shown and
/// confirmed before the first run; the approval is kept per connection, and only a changed command
/// line asks again. The session is connected while the program runs.
/// </summary>
internal sealed class ExternalAppSessionView : ISessionView
{
    private readonly Session _session;
    private readonly TextBlock _name = new() { FontSize = 16 };
    private readonly TextBlock _command = new() { FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel _pane;
    private Process? _process;
    private bool _disposed;

    public ExternalAppSessionView(Session session)
    {
        _session = session;
        _pane = new StackPanel { Margin = new Thickness(16), Children = { _name, _command } };
    }

    public FrameworkElement Element => _pane;

    // The confirmation is a modal prompt, so it waits until the tab is built.
    public void Connect() => _pane.Dispatcher.InvokeAsync(Run);

    public void FocusSession() { }

    private void Run()
    {
        if (_disposed) return;
        var item = _session.Connection;
        _name.Text = item.ExtApp ?? "";
        if (MainViewModel.ReadTools(App.Paths.ExternalToolsPath, null, _session.Fail) is not { } library) return;
        if (library.Tools.FirstOrDefault(t => t.Name == item.ExtApp) is not { } tool)
        {
            _session.Fail(string.Format(Strings.ExtAppToolMissing, item.ExtApp));
            return;
        }
        ExternalToolLaunch launch;
        try
        {
            launch = ExternalTools.Prepare(tool, item, _session.Credentials.Username);
        }
        catch (FormatException e)
        {
            _session.Fail(e.Message);
            return;
        }
        _command.Text = launch.Preview;
        if (!Approved(item, tool, launch)) return;
        var process = new Process { StartInfo = launch.StartInfo(), EnableRaisingEvents = true };
        process.Exited += (_, _) => _pane.Dispatcher.InvokeAsync(() =>
        {
            if (!_disposed) _session.Fail(string.Format(Strings.ExtAppExited, tool.Name, process.ExitCode));
        });
        // Connected before the start, so a program that ends at once still ends the session.
        _session.SetState(SessionState.Connected);
        try
        {
            process.Start();
            _process = process;
            AppLog.Store.Add(LogLevel.Info, LogSource.App, string.Format(Strings.LogToolStarted, tool.Name, launch.Preview), item.Id, item.Name);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            _session.Fail(e.Message);
        }
    }

    /// <summary>True when this command line was approved for the connection before, or is now.</summary>
    private bool Approved(ConnectionItem item, ExternalTool tool, ExternalToolLaunch launch)
    {
        var path = App.Paths.ExternalAppApprovalsPath;
        var approvals = TrustFile.Load(path);
        var key = item.Id.ToString();
        if (approvals.GetValueOrDefault(key) == launch.Preview) return true;
        var owner = Window.GetWindow(_pane) ?? Application.Current.MainWindow;
        if (PromptDialog.Show(owner, tool.Name, string.Format(Strings.ToolConfirm, launch.Preview), [Strings.ToolRun, Strings.Cancel]).Choice != 0)
        {
            _session.Fail(Strings.ExtAppNotConfirmed);
            return false;
        }
        approvals[key] = launch.Preview;
        try
        {
            TrustFile.Save(path, approvals);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not kept: the next run asks again.
            AppLog.Store.Add(LogLevel.Warning, LogSource.App, e.Message, item.Id, item.Name);
        }
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The program is the user's own window and stays open; only its handle goes.
        _process?.Dispose();
    }
}
