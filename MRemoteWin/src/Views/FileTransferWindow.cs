using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MRemoteWin.Core;
using MRemoteWin.Logging;

namespace MRemoteWin.Views;

/// <summary>
/// File transfer for an SSH connection: ssh runs the sftp subsystem (<see cref="SftpLaunch"/>) with
/// the password helper's environment; the remote folder is listed with <see cref="SftpClient"/>, and
/// uploads and downloads run one at a time through <see cref="SftpTransferQueue"/>, each on a
/// connection of its own so a cancel ends only that transfer.
/// </summary>
public sealed class FileTransferWindow : Window
{
    readonly ConnectionItem _connection;
    readonly ResolvedCredentials _credentials;
    readonly SftpTransferQueue _queue = new();
    readonly TextBox _path = new() { MinWidth = 320 };
    readonly ListBox _entries = new() { MinHeight = 220, DisplayMemberPath = nameof(SftpEntry.Name) };
    readonly ListBox _jobs = new() { MinHeight = 100 };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _paused = new() { Text = Strings.SftpPaused, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>The folder last listed; the entries shown and the uploads belong to it.</summary>
    string? _folder;
    SftpProcess? _browser;
    SftpProcess? _running;
    bool _pumping, _closed;

    public FileTransferWindow(ConnectionItem connection, ResolvedCredentials credentials)
    {
        _connection = connection;
        _credentials = credentials;
        Title = string.Format(Strings.SftpTitle, connection.Name);
        Width = 640;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Button Action(string text, Action run)
        {
            var button = new Button { Content = text, MinWidth = 70, Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => run();
            return button;
        }
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var go = Action(Strings.SftpGo, () => _ = ListAsync(_path.Text));
        var up = Action(Strings.SftpUp, () => _ = ListAsync(ParentPath(_path.Text)));
        DockPanel.SetDock(up, Dock.Left);
        DockPanel.SetDock(go, Dock.Right);
        top.Children.Add(up);
        top.Children.Add(go);
        top.Children.Add(_path);
        var browse = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6),
            Children = { Action(Strings.SftpUpload, Upload), Action(Strings.SftpDownload, Download) },
        };
        var queue = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0),
            Children = { Action(Strings.Cancel, Cancel), Action(Strings.SftpResume, Resume), Action(Strings.SftpClearFinished, () => { _queue.ClearFinished(); ShowJobs(); }), _paused },
        };
        var layout = new DockPanel { Margin = new Thickness(12) };
        foreach (var (element, dock) in new (UIElement, Dock)[] { (top, Dock.Top), (_status, Dock.Bottom), (queue, Dock.Bottom), (_jobs, Dock.Bottom), (browse, Dock.Bottom) })
        {
            DockPanel.SetDock(element, dock);
            layout.Children.Add(element);
        }
        layout.Children.Add(_entries);
        Content = layout;
        ShowJobs();
        _entries.MouseDoubleClick += (_, _) =>
        {
            if (_entries.SelectedItem is SftpEntry { IsDirectory: true } entry && _folder is not null) _ = ListAsync(SftpClient.Child(entry.Name, _folder));
        };
        _path.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) _ = ListAsync(_path.Text); };
        Loaded += (_, _) => _ = StartAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            _running?.Client.CancelTransfer();
            _browser?.Dispose();
        };
    }

    /// <summary>Starts ssh's sftp subsystem and waits for the login, answering prompts through the helper.</summary>
    SftpProcess Open()
    {
        var ssh = Path.Combine(AppContext.BaseDirectory, "ssh", "ssh.exe");
        var askPass = Path.Combine(AppContext.BaseDirectory, "mrm-askpass.exe");
        if (!File.Exists(ssh) || !File.Exists(askPass)) throw new IOException(Strings.SshMissing);
        var arguments = SftpLaunch.Arguments(_connection, _credentials.Username) ?? throw new IOException(Strings.SftpNotPossible);
        var responder = AskPassResponder.ForConnection(_connection.Ssh, () => _credentials.Password,
            question => Dispatcher.InvokeAsync(() => AskPassDialog.Ask(this, _connection.Name, question)).Task);
        var server = new AskPassServer(responder.AnswerAsync);
        var environment = SshLaunch.BuildEnvironment(
            Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "", StringComparer.OrdinalIgnoreCase),
            askPass, server.PipeName);
        var process = new SftpProcess(ssh, arguments, environment);
        try
        {
            process.Client.Initialize();
            process.Authenticated();
            return process;
        }
        catch
        {
            process.Dispose();
            throw;
        }
        finally
        {
            // The login is over once the subsystem answers, so no question is left for the helper.
            _ = server.DisposeAsync().AsTask();
        }
    }

    async Task StartAsync()
    {
        _status.Text = Strings.StateConnecting;
        try
        {
            _browser = await Task.Run(Open);
            var home = await Task.Run(() => _browser.Client.CanonicalPath("."));
            await ListAsync(home);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Fail(e.Message);
        }
    }

    async Task ListAsync(string path)
    {
        if (_browser is null) return;
        try
        {
            var client = _browser.Client;
            var entries = await Task.Run(() => client.List(path));
            _path.Text = _folder = path;
            _entries.ItemsSource = entries;
            _status.Text = "";
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            Fail(e.Message);
        }
    }

    void Fail(string message)
    {
        _status.Text = message;
        AppLog.Store.Add(LogLevel.Warning, LogSource.Ssh, message, _connection.Id, _connection.Name);
    }

    static string ParentPath(string path)
    {
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        return slash <= 0 ? "/" : trimmed[..slash];
    }

    void Upload()
    {
        // Nothing is queued before a folder was listed.
        if (_folder is not { } folder) return;
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var local in dialog.FileNames)
            _queue.Enqueue(SftpDirection.Upload, local, SftpClient.Child(Path.GetFileName(local), folder));
        _ = PumpAsync();
    }

    void Download()
    {
        if (_entries.SelectedItem is not SftpEntry { IsFile: true } entry || _folder is not { } folder) return;
        var dialog = new SaveFileDialog { FileName = SftpClient.SuggestedLocalName(entry.Name) };
        if (dialog.ShowDialog(this) != true) return;
        _queue.Enqueue(SftpDirection.Download, dialog.FileName, SftpClient.Child(entry.Name, folder));
        _ = PumpAsync();
    }

    void Cancel()
    {
        if (_jobs.SelectedItem is not JobRow row) return;
        if (_queue.Cancel(row.Job.Id)) _running?.Client.CancelTransfer();
        ShowJobs();
    }

    void Resume()
    {
        _queue.Resume();
        ShowJobs();
        _ = PumpAsync();
    }

    /// <summary>Runs queued jobs one at a time until the queue is empty or paused.</summary>
    async Task PumpAsync()
    {
        if (_pumping) return;
        _pumping = true;
        try
        {
            while (!_closed && _queue.Next() is { } job)
            {
                ShowJobs();
                string? error = null;
                try
                {
                    await Task.Run(() => Transfer(job));
                }
                catch (OperationCanceledException)
                {
                    error = Strings.SftpCancelled;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException or System.ComponentModel.Win32Exception)
                {
                    error = e.Message;
                }
                _queue.Finish(job.Id, error);
                if (error is not null) Fail(error);
                ShowJobs();
            }
            if (!_closed) await ListAsync(_path.Text);
        }
        finally
        {
            _pumping = false;
        }
    }

    void Transfer(SftpJob job)
    {
        using var process = Open();
        _running = process;
        try
        {
            void Progress(ulong done, ulong total)
            {
                _queue.Progress(job.Id, done, total);
                Dispatcher.InvokeAsync(ShowJobs);
            }
            if (job.Direction == SftpDirection.Upload) process.Client.Upload(job.Local, job.Remote, overwrite: false, Progress);
            // The picker already asked about replacing the file; the old one stays until the new one is complete.
            else process.Client.Download(job.Remote, job.Local, overwrite: true, Progress);
        }
        finally
        {
            _running = null;
        }
    }

    void ShowJobs()
    {
        var selected = (_jobs.SelectedItem as JobRow)?.Job.Id;
        _jobs.ItemsSource = _queue.Jobs.Select(j => new JobRow(j)).ToList();
        _jobs.SelectedItem = _jobs.Items.OfType<JobRow>().FirstOrDefault(r => r.Job.Id == selected);
        _paused.Visibility = _queue.Paused ? Visibility.Visible : Visibility.Collapsed;
    }

    sealed record JobRow(SftpJob Job)
    {
        public override string ToString() =>
            $"{(Job.Direction == SftpDirection.Upload ? "↑" : "↓")} {Path.GetFileName(Job.Local)}  {Strings.SftpState(Job.State)}  {Job.Transferred:N0}/{Job.Total:N0}{(Job.Error is null ? "" : "  " + Job.Error)}";
    }
}
