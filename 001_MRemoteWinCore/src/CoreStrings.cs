namespace MRemoteWin.Core;

/// <summary>
/// The core library's user-visible texts. Each text takes exactly the placeholders its callers
/// format into it.
/// </summary>
public static class CoreStrings
{
    public static string BackupDamaged => "The backup is damaged or has been changed.";
    public static string ConflictBackupFailed => "The unsaved connections could not be backed up.";
    public static string ConnectionFileUnreadable => "The connection file could not be read and was set aside as .broken; an empty list was started. {0}";
    public static string CopyName => "{0} (copy)";
    public static string CreateFailed => "{0} could not be created: {1}";
    public static string CreateOverOpenFile => "{0} is the file that is open now; choose another name.";
    public static string DefaultFileName => "Connections";
    public static string DefaultPanel => "General";
    public static string ExportFailed => "The export failed: {0}";
    public static string ExternalToolBatch => "Batch files cannot be used as external tools.";
    public static string ExternalToolInvalid => "The external tool list is not valid.";
    public static string ExternalToolPlaceholder => "An external tool argument has an unknown or unclosed placeholder.";
    public static string ExternalToolUnsafeValue => "The connection's host or user name cannot be passed to an external tool.";
    public static string ExternalToolsChanged => "The external tools were changed elsewhere; reopen the list and try again.";
    public static string FileNotFound => "The file does not exist.";
    public static string FileUnreadable => "The file could not be read: {0}";
    public static string ImportFileFailed => "{0} could not be imported: {1}";
    public static string ImportedFolder => "Imported from {0}";
    public static string InvalidColorDepth => "The colour depth must be 8, 15, 16, 24 or 32.";
    public static string InvalidIdleMinutes => "The idle time must be between 0 and 10080 minutes.";
    public static string InvalidJumpPort => "The jump host port must be between 1 and 65535.";
    public static string InvalidPort => "The port must be between 1 and 65535.";
    public static string InvalidSshOptions => "The identity file, jump host or jump user cannot be passed to ssh as written.";
    public static string JsonChildrenNotArray => "An item's children are not a list.";
    public static string JsonIdMissing => "An item has no valid id.";
    public static string JsonNotAnObject => "An item is not a JSON object.";
    public static string LaunchFellBack => "{0} could not be opened, so the default connections were loaded instead.\n{1}";
    public static string LayoutGerman => "German";
    public static string LayoutTurkishF => "Turkish F";
    public static string LayoutTurkishQ => "Turkish Q";
    public static string LayoutUkEnglish => "English (UK)";
    public static string LayoutUsEnglish => "English (US)";
    public static string LogExported => "Exported to {0} ({1} connections).";
    public static string LogExportedAt => "Exported: {0}";
    public static string LogFilter => "Filter: {0}";
    public static string LogImportedFile => "Imported {0} ({1} connections).";
    public static string LogNewFile => "Created {0}.";
    public static string LogOpened => "Opened {0}.";
    public static string LogSaved => "Saved {0}.";
    public static string LogSavedAs => "Saved as {0}.";
    public static string MissingUnsaved => "{0} is missing; your changes are not saved. Use Save As to keep them.";
    public static string MissingUseSaveAs => "{0} is missing; use Save As.";
    public static string MovedUnsaved => "{0} was moved or deleted; your changes are not saved.";
    public static string NewerVersion => "The file was written by a newer version of the program.";
    public static string NoRootElement => "The file has no root element.";
    public static string NotAConnectionFile => "The file is not a connection file.";
    public static string OpenFailed => "{0} could not be opened: {1}";
    public static string PasswordNotSaved => "The password was not saved.";
    public static string PasswordProtected => "The file is protected by a master password.";
    public static string PasswordsLeftInLockedVault => "The passwords were not copied to {0} because the vault is locked.";
    public static string PasswordsNotCopied => "The passwords were not copied.";
    public static string PasswordsNotSaved => "The passwords were not saved.";
    public static string ReadOnlyUnsaved => "{0} is read-only; your changes are not saved. Use Save As to keep them.";
    public static string ReadOnlyUseSaveAs => "{0} is read-only; use Save As.";
    public static string RecoveryChanged => "The file changed while the backup was being restored.";
    public static string RecoveryFailed => "The backup could not be restored.";
    public static string RecoveryNeedsSave => "Save or discard your changes before restoring a backup.";
    public static string RememberKeyClearFailed => "The remembered vault key could not be removed.";
    public static string SaveAsFailed => "{0} could not be saved: {1}";
    public static string SaveFailed => "The connections could not be saved: {0}";
    public static string SftpChanged => "The file changed during the transfer.";
    public static string SftpExists => "The file already exists.";
    public static string SftpInvalidPacket => "The SFTP server sent an invalid reply.";
    public static string SftpInvalidPath => "The path is not valid.";
    public static string SftpNotFile => "The path is not a regular file.";
    public static string SftpOverwriteUnsupported => "The server cannot replace an existing file.";
    public static string SftpStatus => "The SFTP server refused the request (status {0}).";
    public static string TcpInvalidTarget => "The host or port is not valid.";
    public static string TcpNameNotResolved => "The host name could not be resolved.";
    public static string TcpNotReachable => "{0} is not reachable.";
    public static string TcpOther => "Socket error {0}.";
    public static string TcpReachable => "{0} is reachable at {1} ({2} ms).";
    public static string TcpRefused => "The connection was refused.";
    public static string TcpResolved => "Resolved to {0}";
    public static string TcpTimedOut => "The connection timed out.";
    public static string TcpUnreachable => "The network or host is unreachable.";
    public static string UndoUnavailable => "There is nothing to undo or redo here.";
    public static string UnsupportedVersion => "This confCons.xml version ({0}) is not supported.";
    public static string VaultLocked => "The vault is locked.";
    public static string VncAuthFailed => "VNC authentication failed.";
    public static string VncAuthFailedReason => "VNC authentication failed: {0}";
    public static string VncNotAServer => "The server is not a VNC server.";
    public static string VncPasswordRequired => "The VNC server needs a password.";
    public static string VncProtocolError => "VNC protocol error: {0}";
    public static string VncRefused => "The VNC server refused the connection: {0}";
    public static string VncUnsupportedSecurity => "The VNC server offers no supported security type: {0}";
    public static string WrongMasterPassword => "The master password is wrong.";

    public static string LogDiskWriteFailed(string path, string reason) => path.Length == 0
        ? $"The log could not be written to disk: {reason}"
        : $"The log could not be written to {path}: {reason}";
}
