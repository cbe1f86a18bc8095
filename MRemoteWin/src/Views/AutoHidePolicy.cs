namespace MRemoteWin.Views;

/// <summary>
/// When the auto-hidden connections drawer opens and closes: a toggle opens or shuts it, the pointer
/// leaving it closes it after a short delay unless it comes back, and nothing closes it while a
/// rename, a modal dialog or a context menu runs.
/// </summary>
public sealed class AutoHidePolicy(Func<TimeSpan, Action, IDisposable> schedule)
{
    public static readonly TimeSpan CloseDelay = TimeSpan.FromMilliseconds(400);

    IDisposable? _pending;
    bool _renaming, _pointerInside;

    public bool IsOpen { get; private set; }

    public event Action? Changed;

    public void Toggle()
    {
        if (IsOpen) Close();
        else
        {
            IsOpen = true;
            Changed?.Invoke();
        }
    }

    public void Close()
    {
        Cancel();
        if (!IsOpen) return;
        IsOpen = false;
        Changed?.Invoke();
    }

    public void PointerEntered()
    {
        _pointerInside = true;
        Cancel();
    }

    public void PointerLeft()
    {
        _pointerInside = false;
        ScheduleClose();
    }

    /// <summary>While true the drawer stays open; once it ends, a pointer already gone closes it.</summary>
    public void SetRenaming(bool renaming)
    {
        _renaming = renaming;
        if (renaming) Cancel();
        else if (!_pointerInside) ScheduleClose();
    }

    void ScheduleClose()
    {
        if (!IsOpen || _renaming) return;
        Cancel();
        _pending = schedule(CloseDelay, () =>
        {
            _pending = null;
            if (!_renaming && !_pointerInside) Close();
        });
    }

    void Cancel()
    {
        _pending?.Dispose();
        _pending = null;
    }
}
