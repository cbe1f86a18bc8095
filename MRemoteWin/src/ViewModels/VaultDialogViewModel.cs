/*
 * Runs the master-password dialog in create, unlock or change mode. Title, message, button text,
 * and whether the confirmation field and forget option appear all derive from the mode. Submit
 * validates the input, calls the matching ConnectionStore operation and maps vault exceptions to
 * Error text. Forget resets the vault or moves it aside, then switches the dialog to create mode.
 */
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

public sealed class VaultDialogViewModel : ObservableObject
{
    readonly ConnectionStore _store;
    VaultPromptMode _mode;
    string? _error;
    bool _corrupt;

    public VaultDialogViewModel(ConnectionStore store, VaultPromptMode mode)
    {
        _store = store;
        _mode = mode;
        // Starts ticked when the store already holds a remembered key.
        Remember = _store.HasRememberedKey;
    }

    public VaultPromptMode Mode
    {
        get => _mode;
        private set
        {
            if (!Set(ref _mode, value)) return;
            // An empty property name tells bindings that every property changed, since Title,
            // Message and the rest all derive from the mode.
            OnPropertyChanged(string.Empty);
        }
    }

    public string Title => _mode switch
    {
        VaultPromptMode.Create => Strings.VaultCreateTitle,
        VaultPromptMode.Unlock => Strings.VaultUnlockTitle,
        _ => Strings.VaultChangeTitle,
    };

    public string Message => _mode switch
    {
        VaultPromptMode.Create => Strings.VaultCreateMessage,
        VaultPromptMode.Unlock => Strings.VaultUnlockMessage,
        _ => Strings.VaultChangeMessage,
    };

    public string SubmitText => _mode switch
    {
        VaultPromptMode.Unlock => Strings.VaultOpen,
        _ => Strings.Save,
    };

    public bool NeedsConfirm => _mode != VaultPromptMode.Unlock;
    public bool CanForget => _mode == VaultPromptMode.Unlock;
    public bool Remember { get; set; }
    public bool CanRemember => !_store.Paths.IsTestStore;

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public bool Submit(string password, string confirm)
    {
        // An empty password is refused without an error message.
        if (password.Length == 0) return false;
        if (NeedsConfirm && password != confirm)
        {
            Error = Strings.VaultMismatch;
            return false;
        }
        try
        {
            switch (_mode)
            {
                case VaultPromptMode.Create:
                    _store.CreateVault(password, Remember);
                    break;
                case VaultPromptMode.Unlock:
                    _store.UnlockVault(password, Remember);
                    break;
                default:
                    _store.ChangeMasterPassword(password, Remember);
                    break;
            }
            Error = null;
            return true;
        }
        catch (PasswordVaultException exc) when (exc.Error == VaultError.WrongPassword)
        {
            Error = Strings.VaultWrongPassword;
        }
        catch (PasswordVaultException exc) when (exc.Error == VaultError.Corrupt)
        {
            // Records the corruption so that a following Forget moves the vault aside instead of
            // resetting it.
            _corrupt = true;
            Error = Strings.VaultCorrupt;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or PasswordVaultException)
        {
            // Any other vault error, or a file or permission failure, shows the exception's
            // message. Catch clauses are tried in order, so wrong-password and corrupt cases never
            // reach here.
            Error = string.Format(Strings.VaultFailed, exc.Message);
        }
        return false;
    }

    public void Forget()
    {
        if (_corrupt) _store.MoveAsideCorruptVault();
        else _store.ResetVault();
        // Either path ends in Create mode with the flag cleared, so the next Submit creates a new
        // vault.
        _corrupt = false;
        Error = null;
        Mode = VaultPromptMode.Create;
    }
}
