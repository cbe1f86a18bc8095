using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>One session's tab; its id is the session's.</summary>
public sealed class TabViewModel : ObservableObject
{
    bool _isActive;

    public TabViewModel(Session session)
    {
        Session = session;
        session.StateChanged += () => OnPropertyChanged(nameof(StateText));
    }

    public Guid Id => Session.Id;
    public Session Session { get; }
    public string Title => Session.Title;
    public string Panel => Session.Panel;

    public string StateText => Session.State.Phase switch
    {
        SessionPhase.Connecting => Strings.StateConnecting,
        SessionPhase.Connected => Strings.StateConnected,
        _ => Strings.StateDisconnected,
    };

    public bool IsActive
    {
        get => _isActive;
        internal set => Set(ref _isActive, value);
    }

    internal void PanelChanged() => OnPropertyChanged(nameof(Panel));
}
