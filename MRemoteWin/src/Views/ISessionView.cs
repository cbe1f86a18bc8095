using System.Windows;

namespace MRemoteWin.Views;

/// <summary>What SessionHost drives: one protocol's view of one session.</summary>
public interface ISessionView : IDisposable
{
    /// <summary>The element shown in the session's pane.</summary>
    FrameworkElement Element { get; }

    /// <summary>Starts the connection; called again on reconnect.</summary>
    void Connect();

    /// <summary>Gives the keyboard to the session.</summary>
    void FocusSession();
}
