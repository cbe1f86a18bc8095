using System.Collections.ObjectModel;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>The logs pane: the log store's entries filtered by connection, level and search text.</summary>
public sealed class LogsViewModel : ObservableObject
{
    readonly LogStore _store;
    readonly LogsOptions _options;
    Guid? _connection;
    string _connectionName = "";
    LogLevel _filter;
    bool _verbose;
    string _search = "";
    int _refreshQueued;

    public LogsViewModel(LogStore store, LogsOptions options)
    {
        _store = store;
        _options = options;
        _filter = options.InitialFilter;
        _verbose = options.InitialVerbose;
        ShowAllCommand = new RelayCommand(() => ShowConnection(null), () => _connection is not null);
        // Entries arrive on any thread; refreshes are coalesced onto the window's thread.
        store.EntryAdded += _ =>
        {
            if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
                _options.Dispatch(Refresh);
        };
        Refresh();
    }

    public ObservableCollection<LogEntry> Entries { get; } = [];

    public IReadOnlyList<LogLevel> Levels { get; } = Enum.GetValues<LogLevel>();

    public LogLevel Filter
    {
        get => _filter;
        set
        {
            if (!Set(ref _filter, value)) return;
            _options.SetFilter(value);
            Refresh();
        }
    }

    /// <summary>ssh runs with -v and its debug lines are kept.</summary>
    public bool Verbose
    {
        get => _verbose;
        set
        {
            if (Set(ref _verbose, value)) _options.SetVerbose(value);
        }
    }

    public string Search
    {
        get => _search;
        set
        {
            if (Set(ref _search, value)) Refresh();
        }
    }

    /// <summary>The connection the pane is narrowed to; empty when it shows every entry.</summary>
    public string ConnectionName => _connectionName;

    public RelayCommand ShowAllCommand { get; }

    /// <summary>Narrows the pane to one connection's entries; null shows all again.</summary>
    public void ShowConnection(Guid? connectionId)
    {
        _connection = connectionId;
        _connectionName = connectionId is { } id
            ? _store.All.LastOrDefault(e => e.ConnectionId == id)?.ConnectionName ?? ""
            : "";
        OnPropertyChanged(nameof(ConnectionName));
        Refresh();
    }

    public void Refresh()
    {
        Interlocked.Exchange(ref _refreshQueued, 0);
        Entries.Clear();
        foreach (var entry in Shown()) Entries.Add(entry);
    }

    IReadOnlyList<LogEntry> Shown() => _store.Filtered(_connection, _filter, _search);

    /// <summary>The shown entries as text, with the filter that chose them.</summary>
    public string ExportText()
    {
        var filter = string.Join(", ", new[] { _filter.Label(), _connectionName, _search.Trim() }.Where(s => s.Length > 0));
        return LogStore.ExportText(Shown(), _options.Export(), filter, DateTimeOffset.Now);
    }
}
