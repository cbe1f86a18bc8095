using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>
/// The properties area: a copy of the selected item edited field by field, applied to the store at
/// once with its password, or refused with <see cref="ConnectionValidation.Error"/>.
/// </summary>
public sealed class PropertiesViewModel : ObservableObject
{
    readonly ConnectionStore _store;
    readonly Func<bool> _ensureVault;
    ConnectionItem? _item;
    string? _error;

    public PropertiesViewModel(ConnectionStore store, Func<bool> ensureVault)
    {
        _store = store;
        _ensureVault = ensureVault;
    }

    public Guid? Id => _item?.Id;
    public bool HasItem => _item is not null;
    public bool IsConnection => _item is { IsFolder: false };
    public bool IsSsh => _item is { IsFolder: false, Proto: ConnectionProtocol.Ssh };
    public bool IsRdp => _item is { IsFolder: false, Proto: ConnectionProtocol.Rdp };

    public IReadOnlyList<ConnectionProtocol> Protocols { get; } = ConnectionProtocols.All;
    public IReadOnlyList<RdpResolution> Resolutions { get; } = Enum.GetValues<RdpResolution>();

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>Shows a fresh copy of the item; null empties the area.</summary>
    public void Load(Guid? id)
    {
        _item = id is { } value ? _store.Item(value)?.Clone() : null;
        _error = null;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Writes the edited copy, and a new password when one was typed.</summary>
    /// <returns>True when everything typed was stored; false keeps the password box as it is.</returns>
    public bool Apply(string password)
    {
        if (_item is null) return false;
        if (!_item.IsFolder && ConnectionValidation.Error(_item) is { } error)
        {
            Error = error;
            return false;
        }
        // The name goes through the store's rule for names, which trims it and refuses a blank one.
        _store.Rename(_item.Id, _item.Name);
        _item.Name = _store.Item(_item.Id)?.Name ?? _item.Name;
        _store.UpdateProperties(_item);
        var stored = password.Length == 0 || _ensureVault();
        if (password.Length > 0 && stored) _store.SetPassword(password, _item.Id);
        Load(_item.Id);
        if (!stored) Error = Strings.PasswordNotStored;
        return stored;
    }

    public string Name { get => _item?.Name ?? ""; set => Edit(i => i.Name = value); }
    public string Host { get => _item?.Host ?? ""; set => Edit(i => i.Host = value.Trim()); }
    public int Port { get => _item?.Port ?? 0; set => Edit(i => i.Port = value); }
    public string Username { get => _item?.Username ?? ""; set => Edit(i => i.Username = value); }
    public string Domain { get => _item?.Domain ?? ""; set => Edit(i => i.Domain = value); }
    public string Panel { get => _item?.Panel ?? ""; set => Edit(i => i.Panel = PanelName.Normalize(value)); }
    public string Description { get => _item?.DescriptionText ?? ""; set => Edit(i => i.DescriptionText = value); }
    public bool InheritUsername { get => _item?.InheritUsername ?? false; set => Edit(i => i.InheritUsername = value); }
    public bool InheritDomain { get => _item?.InheritDomain ?? false; set => Edit(i => i.InheritDomain = value); }
    public bool InheritPassword { get => _item?.InheritPassword ?? false; set => Edit(i => i.InheritPassword = value); }

    public ConnectionProtocol Proto
    {
        get => _item?.Proto ?? default;
        set
        {
            if (_item is null || _item.Proto == value) return;
            // A port left at the old protocol's default follows the new protocol.
            if (_item.Port == ConnectionProtocols.DefaultPort(_item.Proto)) _item.Port = ConnectionProtocols.DefaultPort(value);
            _item.Proto = value;
            OnPropertyChanged(string.Empty);
        }
    }

    public string SshArguments { get => _item?.Ssh.ExtraArguments ?? ""; set => Edit(i => i.Ssh.ExtraArguments = value); }
    public string IdentityFile { get => _item?.Ssh.IdentityFile ?? ""; set => Edit(i => i.Ssh.IdentityFile = value.Trim()); }
    public bool UseAgent { get => _item?.Ssh.UseAgent ?? true; set => Edit(i => i.Ssh.UseAgent = value); }
    public bool IdentitiesOnly { get => _item?.Ssh.IdentitiesOnly ?? false; set => Edit(i => i.Ssh.IdentitiesOnly = value); }
    public string JumpHost { get => _item?.Ssh.JumpHost ?? ""; set => Edit(i => i.Ssh.JumpHost = value.Trim()); }
    public string JumpUser { get => _item?.Ssh.JumpUser ?? ""; set => Edit(i => i.Ssh.JumpUser = value.Trim()); }
    public int JumpPort { get => _item?.Ssh.JumpPort ?? 22; set => Edit(i => i.Ssh.JumpPort = value); }

    public RdpResolution Resolution { get => _item?.Rdp.Resolution ?? default; set => Edit(i => i.Rdp.Resolution = value); }
    public int ColorDepth { get => _item?.Rdp.ColorDepth ?? 32; set => Edit(i => i.Rdp.ColorDepth = value); }
    public bool RedirectClipboard { get => _item?.Rdp.RedirectClipboard ?? true; set => Edit(i => i.Rdp.RedirectClipboard = value); }
    public bool RedirectDrives { get => _item?.Rdp.RedirectDrives ?? false; set => Edit(i => i.Rdp.RedirectDrives = value); }
    public bool RedirectSound { get => _item?.Rdp.RedirectSound ?? true; set => Edit(i => i.Rdp.RedirectSound = value); }
    public bool ConnectToConsole { get => _item?.Rdp.ConnectToConsole ?? false; set => Edit(i => i.Rdp.ConnectToConsole = value); }
    public bool IgnoreCertificate { get => _item?.Rdp.IgnoreCertificate ?? false; set => Edit(i => i.Rdp.IgnoreCertificate = value); }
    public string GatewayHost { get => _item?.Rdp.GatewayHost ?? ""; set => Edit(i => i.Rdp.GatewayHost = value.Trim()); }

    void Edit(Action<ConnectionItem> change)
    {
        if (_item is null) return;
        change(_item);
        Error = null;
    }
}
