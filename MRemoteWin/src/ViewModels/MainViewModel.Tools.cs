using System.Diagnostics;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>Quick connect, the connection test, external tools and file transfer.</summary>
public sealed partial class MainViewModel
{
    string _quickText = "";
    ConnectionProtocol _quickProtocol = ConnectionProtocol.Ssh;

    public IReadOnlyList<ConnectionProtocol> QuickConnectProtocols => QuickConnect.Protocols;

    public string QuickConnectText
    {
        get => _quickText;
        set => Set(ref _quickText, value);
    }

    public ConnectionProtocol QuickConnectProtocol
    {
        get => _quickProtocol;
        set => Set(ref _quickProtocol, value);
    }

    /// <summary>The lines typed before, newest first.</summary>
    public IReadOnlyList<string> QuickConnectHistory => AppSettings.Load(Store.Paths.SettingsPath).QuickConnectHistory;

    public RelayCommand QuickConnectCommand { get; private set; } = null!;
    public RelayCommand TestConnectionCommand { get; private set; } = null!;
    public RelayCommand ExternalToolsCommand { get; private set; } = null!;
    public RelayCommand FileTransferCommand { get; private set; } = null!;

    void CreateToolCommands()
    {
        QuickConnectCommand = new RelayCommand(QuickConnectNow, () => QuickConnectText.Trim().Length > 0);
        TestConnectionCommand = new RelayCommand(() => _ = TestConnectionAsync(), () => Tree.Selected is { IsFolder: false });
        ExternalToolsCommand = new RelayCommand(() =>
        {
            if (Tools() is { } library) _dialogs.ExternalTools(library);
        });
        FileTransferCommand = new RelayCommand(FileTransfer, () => Tree.Selected is { IsFolder: false, Proto: ConnectionProtocol.Ssh });
    }

    void QuickConnectNow()
    {
        var text = QuickConnectText.Trim();
        if (QuickConnect.Connection(text, QuickConnectProtocol) is not { } item)
        {
            _dialogs.Error(string.Format(Strings.QuickConnectInvalid, text));
            return;
        }
        var settingsPath = Store.Paths.SettingsPath;
        var settings = AppSettings.Load(settingsPath);
        try
        {
            (settings with { QuickConnectHistory = [.. QuickConnect.Remember(text, settings.QuickConnectHistory)] }).Save(settingsPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Add(LogLevel.Warning, LogSource.App, e.Message);
        }
        OnPropertyChanged(nameof(QuickConnectHistory));
        // Not in the tree, so its user and domain are handed over as they were typed.
        if (Sessions.Open(item, newTab: true, new ResolvedCredentials(item.Username, item.Domain, "")) is { } session)
            ActiveTab = AllTabs.FirstOrDefault(t => t.Session == session);
    }

    async Task TestConnectionAsync()
    {
        if (Selected is not { } id || Store.Item(id) is not { IsFolder: false } item) return;
        var result = await TcpProbe.RunAsync(item.Host, item.Port);
        var summary = TcpProbe.Summary(result);
        _log.Add(result.Succeeded ? LogLevel.Info : LogLevel.Warning, LogSource.App, summary, item.Id, item.Name);
        _dialogs.Info(string.Format(Strings.TestTitle, item.Name), summary);
    }

    /// <summary>The tool list, or null with the reason shown when its file cannot be read.</summary>
    public ExternalToolLibrary? Tools() => ReadTools(Store.Paths.ExternalToolsPath, Store.Backups, _dialogs.Error);

    /// <summary>The tool list in <paramref name="path"/>, or null with why it could not be read given to <paramref name="unreadable"/>.</summary>
    internal static ExternalToolLibrary? ReadTools(string path, VersionedBackups? backups, Action<string> unreadable)
    {
        try
        {
            return new ExternalToolLibrary(path, backups);
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                       or KeyNotFoundException or InvalidOperationException)
        {
            unreadable(string.Format(Strings.ToolsUnreadable, e.Message));
            return null;
        }
    }

    /// <summary>Runs a tool on the selected connection once its exact command line was shown and confirmed.</summary>
    public void RunTool(ExternalTool tool)
    {
        if (Selected is not { } id || Store.Item(id) is not { IsFolder: false } item) return;
        try
        {
            var launch = ExternalTools.Prepare(tool, item, Store.Credentials(id).Username);
            if (_dialogs.Choose(tool.Name, string.Format(Strings.ToolConfirm, launch.Preview), Strings.ToolRun, Strings.Cancel) != 0) return;
            Process.Start(launch.StartInfo())?.Dispose();
            _log.Add(LogLevel.Info, LogSource.App, string.Format(Strings.LogToolStarted, tool.Name, launch.Preview), item.Id, item.Name);
        }
        catch (Exception e) when (e is FormatException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _dialogs.Error(e.Message);
        }
    }

    void FileTransfer()
    {
        if (Selected is not { } id || Store.Item(id) is not { IsFolder: false, Proto: ConnectionProtocol.Ssh } item) return;
        // A vault on disk is unlocked first, so the stored password can answer the login.
        if (Store.Vault.Exists && !Store.VaultUnlocked) _dialogs.Vault(VaultPromptMode.Unlock);
        var credentials = Store.Credentials(id);
        if (SftpLaunch.Arguments(item, credentials.Username) is null)
        {
            _dialogs.Error(Strings.SftpNotPossible);
            return;
        }
        _dialogs.FileTransfer(item.Clone(), credentials);
    }
}
