/*
 * Keeps a connection tree loaded from a connections file in memory, applies edits to it and writes
 * it back after a short delay. A file watcher and fingerprint checks detect changes made by others
 * and turn them into a reload, a missing-file warning or a conflict. Most edits go through Edit,
 * which snapshots the tree and runs the change through Apply. Apply recounts folders, arms the
 * save timer and raises Changed, and Edit records an undo step that can include password changes.
 * Undo and Redo replay those steps and write the passwords back to the PasswordVault, whose lock
 * state is mirrored in VaultUnlocked. Errors are mostly reported through Fail, which sets
 * LastError and raises ErrorRaised, though CreateBackup, RestoreConnections and the vault unlock,
 * create and restore methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;

namespace MRemoteWin.Core;

public sealed class ConnectionStore : IDisposable
{
    private readonly IVaultKeyStore _keyStore;
    /// <summary>
    /// Callback that both the save timer and the file watcher go through, so SaveFromTimer and
    /// CheckForExternalChange run wherever the caller's delegate sends them rather than on the
    /// timer or watcher thread.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly bool _watchFiles;
    /// <summary>
    /// Debounce delay used when Apply arms the save timer. Timeout.Infinite leaves the timer
    /// disabled, so saves then happen only through FlushPendingSave, SaveNow or Dispose, and
    /// RetrySave does nothing.
    /// </summary>
    private readonly int _saveDelayMs;
    private readonly System.Threading.Timer _saveTimer;
    /// <summary>
    /// True while a timer-driven save is owed. Apply and RetrySave set it; CancelPendingSave and
    /// SaveFromTimer clear it. FlushPendingSave and CheckForExternalChange read it to decide
    /// whether to save before doing anything else.
    /// </summary>
    private bool _savePending;
    /// <summary>
    /// Limits the read-only, missing and save-failed messages to one Fail per run of failed saves;
    /// a successful Write or an Adopt resets it.
    /// </summary>
    private bool _warnedUnsaved;
    /// <summary>
    /// Format the file was read in, reused for every write and for conflict copies; a default file
    /// that did not exist yet starts as LegacyArray.
    /// </summary>
    private ConnectionFileFormat _format;
    /// <summary>
    /// Fingerprint of the file as last read or written by this store, null when the tree did not
    /// come from an existing file. A different fingerprint on disk means the file was changed
    /// outside this store.
    /// </summary>
    private ConnectionFileFingerprint? _fingerprint;
    private FileWatcher? _watcher;
    /// <summary>
    /// Set by LockVault so UnlockWithRememberedKey refuses to use the stored key; only UnlockVault,
    /// CreateVault and RestoreVault clear it.
    /// </summary>
    private bool _explicitlyLocked;

    public AppPaths Paths { get; }
    public PasswordVault Vault { get; }
    public VersionedBackups Backups { get; }
    private readonly EditHistory _history = new();
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;
    public ConnectionTrust Trust { get; }
    public List<ConnectionItem> Items { get; private set; } = [];
    /// <summary>
    /// Recomputed from Items by every Apply and Adopt, so it matches the tree after each edit, undo
    /// or reload.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> FolderCounts { get; private set; } = new Dictionary<Guid, int>();
    public string FilePath { get; private set; }
    public bool IsReadOnly { get; private set; }
    public bool FileMissing { get; private set; }
    public bool Conflict { get; private set; }
    public bool HasUnsavedChanges { get; private set; }
    public bool VaultUnlocked { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Incremented by Adopt, Restore and RestoreVault, that is whenever Items is replaced as a
    /// whole or the vault is restored, as opposed to an ordinary in-place edit.
    /// </summary>
    public int ExternalRevision { get; private set; }

    public event Action? Changed;
    public event Action? Reloaded;
    public event Action? VaultLocked;
    public event Action? VaultStateChanged;
    public event Action<string>? ErrorRaised;
    public event Action? ConflictRaised;
    public event Action? Saved;
    public event Action<string>? InfoRaised;

    public ConnectionStore(AppPaths paths, IVaultKeyStore keyStore, ConnectionTrust trust,
        Action<Action> post, bool watchFiles = true, int saveDelayMs = 500)
    {
        Paths = paths;
        _keyStore = keyStore;
        Trust = trust;
        _post = post;
        _watchFiles = watchFiles;
        _saveDelayMs = saveDelayMs;
        Backups = new VersionedBackups(Path.Combine(paths.DataDirectory, "Recovery"), 20);
        Vault = new PasswordVault(paths.VaultPath, Backups);
        FilePath = paths.ConnectionsFile;
        // The timer starts disabled, with both due time and period infinite, and is only ever
        // armed one-shot. Its callback runs on a thread-pool thread and therefore only posts
        // SaveFromTimer through _post.
        _saveTimer = new System.Threading.Timer(_ => _post(SaveFromTimer), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Compared through SamePath, so a relative or differently cased path to the default file still
    /// counts as the default.
    /// </summary>
    public bool IsDefaultFile => SamePath(FilePath, Paths.ConnectionsFile);
    public string DisplayName => IsDefaultFile ? CoreStrings.DefaultFileName : Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>
    /// Both paths are expanded with Path.GetFullPath before an ordinal case-insensitive compare, so
    /// "a\..\b.json" and "B.JSON" in the same folder are equal. GetFullPath throws on a malformed
    /// path.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private void Fail(string message)
    {
        LastError = message;
        ErrorRaised?.Invoke(message);
    }

    /// <summary>
    /// Returns false only when a preferred non-default file could not be loaded and the default
    /// file was loaded in its place. A null or default preferred path goes straight to Load with
    /// atLaunch set, which recovers from an unreadable default file and returns true.
    /// </summary>
    public bool LoadAtLaunch(string? preferredPath = null)
    {
        if (preferredPath == null || SamePath(preferredPath, Paths.ConnectionsFile))
        {
            Load(Paths.ConnectionsFile, atLaunch: true);
            return true;
        }
        // A failure callback that only keeps the reason stops the first error from being raised, so
        // the user sees one combined fall-back message instead of two.
        string? reason = null;
        if (Load(preferredPath, atLaunch: false, message => reason = message))
            return true;
        // LastError is captured before the fallback load so the combined message below can tell
        // whether loading the default file added an error of its own.
        var previous = LastError;
        Load(Paths.ConnectionsFile, atLaunch: true);
        // The preferred file's reason follows; the default-file error is appended only when loading
        // it produced a new error.
        Fail(string.Format(CoreStrings.LaunchFellBack, Path.GetFileName(preferredPath), Path.GetFullPath(preferredPath))
             + "\n\n" + reason + (LastError != previous && LastError is not null ? "\n\n" + LastError : ""));
        return false;
    }

    /// <summary>
    /// The current file's queued edits are written before switching. If loading fails, Load does
    /// not call Adopt, so the current file, its tree and its undo history stay in place.
    /// </summary>
    public bool Open(string path)
    {
        FlushPendingSave();
        if (!Load(path, atLaunch: false))
            return false;
        InfoRaised?.Invoke(string.Format(CoreStrings.LogOpened, FilePath));
        return true;
    }

    /// <summary>
    /// Reads items, format and fingerprint. A missing default file gives an empty LegacyArray tree
    /// with no fingerprint, while any other missing path is an error. At launch an unreadable
    /// default file is moved to path + ".broken", overwriting an earlier one, and an empty tree is
    /// adopted so the app can start. Any other failure goes to the failed callback, or to Fail when
    /// none is given, and the store is left unchanged.
    /// </summary>
    private bool Load(string path, bool atLaunch, Action<string>? failed = null)
    {
        List<ConnectionItem> items;
        ConnectionFileFormat format;
        ConnectionFileFingerprint? fingerprint = null;
        try
        {
            if (File.Exists(path))
                (items, format, fingerprint) = ConnectionFile.ReadSnapshot(path);
            else if (SamePath(path, Paths.ConnectionsFile))
            {
                items = [];
                format = ConnectionFileFormat.LegacyArray;
            }
            else
                throw ConnectionFileException.Unreadable(CoreStrings.FileNotFound);
        }
        catch (ConnectionFileException ex)
        {
            if (atLaunch && SamePath(path, Paths.ConnectionsFile))
            {
                // Failures of the rename are ignored; the empty tree is adopted either way.
                try { File.Move(path, path + ".broken", true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                Fail(string.Format(CoreStrings.ConnectionFileUnreadable, ex.Message));
                Adopt(path, [], ConnectionFileFormat.LegacyArray);
                return true;
            }

            if (failed is not null)
                failed(ex.Message);
            else
                Fail(string.Format(CoreStrings.OpenFailed, Path.GetFileName(path), ex.Message));
            return false;
        }

        Adopt(path, items, format, fingerprint);
        return true;
    }

    /// <summary>
    /// Replaces the whole working state with a newly read file. The pending save is cancelled here,
    /// so callers that must keep the old file's edits flush first, as Open, CreateFile and SaveAs
    /// do. The undo history and clipboard are cleared because their snapshots and ids belong to the
    /// previous tree.
    /// </summary>
    private void Adopt(string path, List<ConnectionItem> items, ConnectionFileFormat format,
        ConnectionFileFingerprint? loadedFingerprint = null)
    {
        CancelPendingSave();
        _history.Clear();
        _clipboard = [];
        Items = items;
        FilePath = Path.GetFullPath(path);
        _format = format;
        _fingerprint = loadedFingerprint;
        // Read-only comes from the file attribute; a path with no file yet counts as writable.
        IsReadOnly = File.Exists(FilePath) && File.GetAttributes(FilePath).HasFlag(FileAttributes.ReadOnly);
        FileMissing = false;
        Conflict = false;
        HasUnsavedChanges = false;
        _warnedUnsaved = false;
        ExternalRevision++;
        FolderCounts = ConnectionTree.ConnectionCounts(Items);
        // The old watcher is disposed before one is made for the new path. If FileWatcher throws
        // ArgumentException, the store runs without a watcher, and outside changes are then caught
        // only by Save's fingerprint check and by explicit CheckForExternalChange calls.
        _watcher?.Dispose();
        _watcher = null;
        if (_watchFiles)
        {
            try
            {
                _watcher = new FileWatcher(FilePath, () => _post(CheckForExternalChange));
            }
            catch (ArgumentException)
            {
            }
        }
        // Reloaded is raised before Changed, so handlers of Changed see a state that already
        // reflects the reload.
        Reloaded?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs the change and records an undo step only when the tree content differs from the
    /// snapshot or a password in passwordsBefore differs from its entry in passwordsAfter. A key
    /// missing from passwordsAfter reads as null, so before {A:"x"} and after {} counts as a
    /// change. A change that alters nothing records no step, but Apply has still armed a save and
    /// raised Changed. An empty or null passwordsBefore makes the password maps irrelevant to that
    /// decision.
    /// </summary>
    public void Edit(Action<List<ConnectionItem>> change, IReadOnlyDictionary<Guid, string?>? passwordsBefore = null,
                     IReadOnlyDictionary<Guid, string?>? passwordsAfter = null, Guid? focus = null, string? mergeKey = null)
    {
        var before = EditHistory.Snapshot(Items);
        Apply(change);
        if ((passwordsBefore is { Count: > 0 } && passwordsAfter is not null
                && passwordsBefore.Any(p => passwordsAfter.GetValueOrDefault(p.Key) != p.Value))
            || !EditHistory.SameContent(before, Items))
            _history.Record(new EditStep(before, EditHistory.Snapshot(Items),
                passwordsBefore ?? NoPasswords, passwordsAfter ?? NoPasswords, focus, mergeKey));
    }

    /// <summary>
    /// Changes the live Items list in place, then restarts the one-shot timer. Each call pushes the
    /// due time back, so a burst of edits gives one save: with a 500 ms delay, edits at 0 and 300
    /// ms save once at about 800 ms.
    /// </summary>
    private void Apply(Action<List<ConnectionItem>> change)
    {
        change(Items);
        FolderCounts = ConnectionTree.ConnectionCounts(Items);
        _savePending = true;
        _saveTimer.Change(_saveDelayMs, Timeout.Infinite);
        Changed?.Invoke();
    }

    /// <summary>
    /// Re-arms the timer after a failed or deferred save with at least 2000 ms: a 500 ms delay
    /// retries after 2000 ms, a 3000 ms delay after 3000 ms.
    /// </summary>
    private void RetrySave()
    {
        if (_saveDelayMs == Timeout.Infinite)
            return;
        _savePending = true;
        _saveTimer.Change(Math.Max(_saveDelayMs, 2000), Timeout.Infinite);
    }

    private void CancelPendingSave()
    {
        _savePending = false;
        _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// The flag is checked again because a flush or cancel can run between the timer firing and the
    /// posted callback running, which would otherwise cause a second save.
    /// </summary>
    private void SaveFromTimer()
    {
        if (!_savePending)
            return;
        _savePending = false;
        Save();
    }

    /// <summary>
    /// Does nothing unless a timer save is queued, so changes left unsaved by an earlier failure
    /// are only written here if RetrySave queued them again.
    /// </summary>
    public void FlushPendingSave()
    {
        if (!_savePending)
            return;
        CancelPendingSave();
        Save();
    }

    /// <summary>
    /// Explicit save. Unlike the timer path, it reports a read-only or missing file on every call
    /// instead of once. It writes even when nothing changed, and raises Saved and the log line only
    /// if the write cleared HasUnsavedChanges.
    /// </summary>
    public void SaveNow()
    {
        if (Conflict)
        {
            ConflictRaised?.Invoke();
            return;
        }
        if (IsReadOnly || FileMissing)
        {
            Fail(string.Format(IsReadOnly ? CoreStrings.ReadOnlyUseSaveAs : CoreStrings.MissingUseSaveAs, DisplayName));
            return;
        }
        CancelPendingSave();
        Save();
        if (HasUnsavedChanges)
            return;
        Saved?.Invoke();
        InfoRaised?.Invoke(string.Format(CoreStrings.LogSaved, DisplayName));
    }

    /// <summary>
    /// Refuses the open file's own path, since writing an empty document there would replace the
    /// current connections. Otherwise it saves queued edits, writes an empty Document-format file,
    /// then opens that file.
    /// </summary>
    public bool CreateFile(string path)
    {
        if (SamePath(path, FilePath))
        {
            Fail(string.Format(CoreStrings.CreateOverOpenFile, Path.GetFileName(path)));
            return false;
        }
        FlushPendingSave();
        try
        {
            ConnectionFile.Write([], ConnectionFileFormat.Document, path, Backups);
        }
        catch (IOException ex)
        {
            Fail(string.Format(CoreStrings.CreateFailed, Path.GetFileName(path), ex.Message));
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            Fail(string.Format(CoreStrings.CreateFailed, Path.GetFileName(path), ex.Message));
            return false;
        }
        InfoRaised?.Invoke(string.Format(CoreStrings.LogNewFile, Path.GetFullPath(path)));
        return Load(path, atLaunch: false);
    }

    /// <summary>
    /// Saving to the open path is a plain SaveNow. Any other path gets a copy with fresh ids, and
    /// passwords are copied to those new ids in the same vault. The new file is then loaded, so the
    /// store continues on the copy while the original file keeps its ids and vault entries. For
    /// example, a source A becomes A' and the vault afterwards holds the password under both ids.
    /// </summary>
    public bool SaveAs(string path)
    {
        if (SamePath(path, FilePath))
        {
            SaveNow();
            return !HasUnsavedChanges;
        }
        FlushPendingSave();
        var (withNewIds, idMap) = ConnectionTree.WithFreshIds(Items);
        try
        {
            ConnectionFile.Write(withNewIds, ConnectionFileFormat.Document, path, Backups);
        }
        catch (IOException ex)
        {
            Fail(string.Format(CoreStrings.SaveAsFailed, Path.GetFileName(path), ex.Message));
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            Fail(string.Format(CoreStrings.SaveAsFailed, Path.GetFileName(path), ex.Message));
            return false;
        }

        CopyPasswordsOrWarn(idMap, path);
        InfoRaised?.Invoke(string.Format(CoreStrings.LogSavedAs, Path.GetFullPath(path)));
        return Load(path, atLaunch: false);
    }

    /// <summary>
    /// Read-only takes precedence when the file is both read-only and missing.
    /// </summary>
    private string UnsavableMessage() => IsReadOnly
        ? string.Format(CoreStrings.ReadOnlyUnsaved, DisplayName)
        : string.Format(CoreStrings.MissingUnsaved, DisplayName);

    private string MissingMessage() => string.Format(CoreStrings.MovedUnsaved, DisplayName);

    /// <summary>
    /// The in-memory tree is captured into the backups first. If that fails, the conflict stays and
    /// is raised again rather than dropping the edits. Otherwise the file is reloaded, and Adopt
    /// clears Conflict and the unsaved flag.
    /// </summary>
    public void ResolveConflictReload()
    {
        CancelPendingSave();
        if (!PreserveConflictCopy())
        {
            ConflictRaised?.Invoke();
            return;
        }
        Load(FilePath, atLaunch: false);
    }

    /// <summary>
    /// Also captures the in-memory tree through PreserveConflictCopy first, then clears Conflict
    /// and writes with no revision expectation so the copy on disk is replaced.
    /// </summary>
    public void ResolveConflictOverwrite()
    {
        if (!PreserveConflictCopy())
        {
            ConflictRaised?.Invoke();
            return;
        }
        Conflict = false;
        Write(overwrite: true);
    }

    /// <summary>
    /// The order of checks matters. A standing conflict is left to the resolve methods. A queued
    /// save is flushed instead, and Save does its own fingerprint comparison. An unreadable
    /// fingerprint for an existing file is skipped for now. A matching fingerprint clears
    /// FileMissing, which covers a deleted file coming back unchanged. Otherwise the file is
    /// reported missing once, raised as a conflict when there are unsaved changes, or reloaded.
    /// </summary>
    public void CheckForExternalChange()
    {
        if (Conflict)
            return;
        if (_savePending)
        {
            FlushPendingSave();
            return;
        }
        var fingerprint = ConnectionFileFingerprint.Of(FilePath);
        if (fingerprint == null && File.Exists(FilePath))
            return;
        if (fingerprint == _fingerprint)
        {
            FileMissing = false;
            return;
        }
        if (fingerprint == null)
        {
            // No warning when the store never had a file on disk (no fingerprint) or has already
            // reported it missing.
            if (_fingerprint == null || FileMissing)
                return;
            FileMissing = true;
            Fail(MissingMessage());
        }
        else if (HasUnsavedChanges)
            RaiseConflict();
        else
            Load(FilePath, atLaunch: false);
    }

    /// <summary>
    /// Marks the tree as unsaved so nothing treats the in-memory version as written. A failed
    /// backup is already reported through Fail, and the conflict is raised regardless.
    /// </summary>
    private void RaiseConflict()
    {
        HasUnsavedChanges = true;
        Conflict = true;
        PreserveConflictCopy();
        ConflictRaised?.Invoke();
    }

    /// <summary>
    /// Stores the in-memory tree, encoded in the current format, as a backup entry for FilePath.
    /// Returns false and reports the error on IO or access failures.
    /// </summary>
    private bool PreserveConflictCopy()
    {
        try
        {
            Backups.CaptureContents(FilePath, ConnectionFile.Encode(Items, _format));
            return true;
        }
        catch (IOException ex)
        {
            Fail(CoreStrings.ConflictBackupFailed + " " + ex.Message);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            Fail(CoreStrings.ConflictBackupFailed + " " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Guards run in order before writing. A conflict blocks the write; a read-only or missing file
    /// warns once; an existing file whose fingerprint cannot be read now is retried later; a file
    /// that differs from the last known fingerprint is reported missing or raised as a conflict.
    /// Each blocked path leaves HasUnsavedChanges true.
    /// </summary>
    private void Save()
    {
        if (Conflict)
        {
            HasUnsavedChanges = true;
            ConflictRaised?.Invoke();
            return;
        }
        if (IsReadOnly || FileMissing)
        {
            HasUnsavedChanges = true;
            if (!_warnedUnsaved)
            {
                _warnedUnsaved = true;
                Fail(UnsavableMessage());
            }
            return;
        }

        var current = ConnectionFileFingerprint.Of(FilePath);
        if (current == null && File.Exists(FilePath))
        {
            HasUnsavedChanges = true;
            RetrySave();
            return;
        }
        // With no known fingerprint, for example a default file that did not exist at load time,
        // the comparison is skipped and Write runs.
        if (_fingerprint is not null && current != _fingerprint)
        {
            HasUnsavedChanges = true;
            if (current == null)
            {
                FileMissing = true;
                Fail(MissingMessage());
            }
            else
                RaiseConflict();
            return;
        }
        Write();
    }

    /// <summary>
    /// Passes the last known fingerprint as the expected revision unless overwriting, and stores
    /// the fingerprint that Write returns, so later comparisons are against what this store wrote.
    /// A SharedFileWriteException of kind Changed becomes a conflict. IO and access errors keep the
    /// changes, queue a retry and warn once.
    /// </summary>
    private void Write(bool overwrite = false)
    {
        try
        {
            _fingerprint = ConnectionFile.Write(Items, _format, FilePath, Backups,
                overwrite ? null : new FileRevisionExpectation(_fingerprint));
            HasUnsavedChanges = false;
            _warnedUnsaved = false;
        }
        catch (SharedFileWriteException write) when (write.Kind == SharedFileWriteErrorKind.Changed)
        {
            RaiseConflict();
        }
        catch (IOException ex)
        {
            HasUnsavedChanges = true;
            RetrySave();
            if (!_warnedUnsaved)
            {
                _warnedUnsaved = true;
                Fail(string.Format(CoreStrings.SaveFailed, ex.Message));
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            HasUnsavedChanges = true;
            RetrySave();
            if (_warnedUnsaved)
                return;
            _warnedUnsaved = true;
            Fail(string.Format(CoreStrings.SaveFailed, ex.Message));
        }
    }

    /// <summary>
    /// Looks the id up anywhere in the tree; null when it is not present.
    /// </summary>
    public ConnectionItem? Item(Guid id) => ConnectionTree.Find(Items, id);

    /// <summary>
    /// Picks the deepest folder on the path to the selection, including the selection itself when
    /// it is a folder. For a connection C in folder F inside G the path is [G, F, C] and the result
    /// is F. A null selection, or a path with no folder, gives null, the root.
    /// </summary>
    public Guid? TargetFolder(Guid? selection) => selection switch
    {
        Guid id => ConnectionTree.Path(Items, id)
            .LastOrDefault(n => n.IsFolder)?.Id,
        _ => null
    };

    public Guid Create(ConnectionItem item, Guid? selection)
    {
        var parent = TargetFolder(selection);
        Edit(items => ConnectionTree.Insert(items, item, parent), focus: item.Id);
        return item.Id;
    }

    /// <summary>
    /// Applies a property edit made on a detached copy. The clone keeps the existing children and
    /// expansion state, so a property edit cannot change structure or expansion, and an unchanged
    /// result is ignored. Fields are copied onto the existing object, so references to it stay
    /// valid. The per-item merge key is passed with each step. Trust is re-applied only when the
    /// item was trusted before and its protocol did not change.
    /// </summary>
    public void UpdateProperties(ConnectionItem edited, bool carryApproval = true)
    {
        var existing = Item(edited.Id);
        if (existing is null)
            return;
        var updated = edited.Clone();
        updated.Children = existing.Children;
        updated.IsExpanded = existing.IsExpanded;
        if (updated.ContentEquals(existing))
            return;
        var wasTrusted = Trust.IsTrusted(existing);
        var protoUnchanged = existing.Proto == updated.Proto;
        Edit(_ => CopyFields(updated, existing), focus: existing.Id,
             mergeKey: $"props:{existing.Id}");
        if (carryApproval && wasTrusted && protoUnchanged)
            Trust.Trust(existing);
    }

    /// <summary>
    /// Copies only the editable properties; id, children, expansion, colour and icon stay on the
    /// target. The empty with expressions give the target its own copies of the Rdp and Ssh records
    /// instead of sharing the clone's instances.
    /// </summary>
    private static void CopyFields(ConnectionItem from, ConnectionItem to)
    {
        to.Name = from.Name;
        to.DescriptionText = from.DescriptionText;
        to.Host = from.Host;
        to.Port = from.Port;
        to.Proto = from.Proto;
        to.Username = from.Username;
        to.Domain = from.Domain;
        to.Panel = from.Panel;
        to.InheritUsername = from.InheritUsername;
        to.InheritDomain = from.InheritDomain;
        to.InheritPassword = from.InheritPassword;
        to.Rdp = from.Rdp with { };
        to.Ssh = from.Ssh with { };
    }

    /// <summary>
    /// Resolves the ids to connections and returns 0 when there are none. Trust of trusted
    /// connections is noted before the change and re-applied afterwards where the protocol is
    /// unchanged. A password is written to the vault before the tree is edited, and a vault failure
    /// returns 0 with the tree untouched. The result is BulkEdit's count without a password and the
    /// number of targeted connections with one. For three connections, one already holding "p",
    /// setting "p" writes two vault entries and returns 3.
    /// </summary>
    public int BulkUpdate(IReadOnlyList<Guid> ids, BulkChange change, string? password = null)
    {
        var connections = BulkEdit.Connections(Items, ids);
        if (connections.Count == 0)
            return 0;

        List<(Guid Id, ConnectionProtocol Proto)> carried = [.. connections
            .Where(Trust.IsTrusted).Select(n => (n.Id, n.Proto))];

        IReadOnlyDictionary<Guid, string?>? passwordsBefore = null, passwordsAfter = null;
        if (password is not null)
        {
            passwordsBefore = connections.ToDictionary(n => n.Id, n => (string?)Password(n.Id));
            // An empty password means clearing, recorded as null in the after-map.
            passwordsAfter = connections.ToDictionary(n => n.Id, _ => password.Length == 0 ? null : password);
            var changedPasswords = connections.Where(n => Password(n.Id) != passwordsAfter[n.Id]).ToList();
            try
            {
                // Clearing removes only ids that currently have a password; setting writes only
                // connections whose password differs.
                if (password.Length == 0)
                    Vault.RemovePasswords([.. changedPasswords.Select(n => n.Id).Where(HasPassword)]);
                else if (changedPasswords.Count > 0)
                    Vault.SetPasswords(changedPasswords.ToDictionary(n => n.Id, _ => password));
            }
            catch (PasswordVaultException)
            {
                Fail(CoreStrings.PasswordNotSaved);
                return 0;
            }
            catch (IOException)
            {
                Fail(CoreStrings.PasswordNotSaved);
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                Fail(CoreStrings.PasswordNotSaved);
                return 0;
            }
        }

        var changed = 0;
        // The password maps go into the same undo step as the tree change, so Undo restores both.
        Edit(items => changed = BulkEdit.Apply(items, ids, change),
             passwordsBefore, passwordsAfter, focus: connections[0].Id);

        foreach (var (id, proto) in carried)
        {
            var item = Item(id);
            if (item is not null && item.Proto == proto && !Trust.IsTrusted(item))
                Trust.Trust(item);
        }
        return password is null ? changed : connections.Count;
    }

    /// <summary>
    /// Only folders whose state differs are touched. Expansion changes are undoable edits and arm a
    /// save like any other edit.
    /// </summary>
    public void SetExpandedMany(IEnumerable<Guid> ids, bool expanded)
    {
        var folders = ids.Select(Item).Where(i => i is { IsFolder: true, IsExpanded: var e } && e != expanded).ToList();
        if (folders.Count > 0)
            Edit(_ => folders.ForEach(f => f!.IsExpanded = expanded));
    }

    public void SetExpanded(Guid id, bool expanded)
    {
        var item = Item(id);
        if (item is not null && item.IsExpanded != expanded)
            Edit(_ => item.IsExpanded = expanded);
    }

    public void SetColor(Guid id, ItemColor? color)
    {
        // Colour and icon are compared and stored in their wire form; a null argument clears the
        // value.
        var wire = color is { } c ? ItemStyle.Wire(c) : null;
        var item = Item(id);
        if (item is not null && item.FolderColor != wire)
            Edit(_ => item.FolderColor = wire);
    }

    public void SetIcon(Guid id, ItemIcon? icon)
    {
        var wire = icon is { } i ? ItemStyle.Wire(i) : null;
        var item = Item(id);
        if (item is not null && item.FolderIcon != wire)
            Edit(_ => item.FolderIcon = wire);
    }

    public void Delete(Guid id) => DeleteMany([id]);
    /// <summary>
    /// The first check avoids flushing and rechecking the file when none of the ids are in the
    /// tree. The file is then saved and checked for outside changes, and targets are recomputed
    /// because a reload may have replaced Items. Deletion requires a saved, writable, conflict-free
    /// file and an unlocked vault, because the passwords of every node in the removed subtrees are
    /// read for the undo step and then removed. For a folder F holding C1 with "a" and C2 with
    /// none, all three ids are removed from the vault and the step maps C1 back to "a".
    /// </summary>
    public void DeleteMany(IReadOnlyList<Guid> ids)
    {
        if (ConnectionTree.TopmostInTreeOrder(Items, ids).Count == 0)
            return;
        FlushPendingSave();
        CheckForExternalChange();
        var targets = ConnectionTree.TopmostInTreeOrder(Items, ids);
        if (targets.Count == 0)
            return;
        if (IsReadOnly || FileMissing || Conflict || HasUnsavedChanges)
        {
            Fail(CoreStrings.RecoveryNeedsSave);
            return;
        }
        if (Vault.Exists && !Vault.IsUnlocked)
        {
            Fail(CoreStrings.VaultLocked);
            return;
        }
        var affected = targets
            .SelectMany(t => ConnectionTree.AllIds(ConnectionTree.Subtree(Items, t)))
            .ToHashSet();
        var before = affected.ToDictionary(key => key, Password);
        var after = affected.ToDictionary(key => key, _ => (string?)null);
        try
        {
            if (before.Values.Any(v => v is not null))
                Vault.RemovePasswords(affected);
            Edit(items =>
            {
                foreach (var id in targets)
                    ConnectionTree.Remove(items, id);
            }, before, after, focus: targets[0]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PasswordVaultException)
        {
            Fail(CoreStrings.RecoveryFailed + " " + ex.Message);
        }
    }

    public Guid? Undo() => Restore(true);
    public Guid? Redo() => Restore(false);

    /// <summary>
    /// Availability is checked again after CheckForExternalChange, because a reload clears the
    /// history through Adopt and a conflict blocks restoring. Passwords are written back through
    /// ApplyPasswords inside the history call. The restored tree is then copied into the existing
    /// Items list through Apply, which also arms a save. A failure is reported, and null is
    /// returned instead of a focus id.
    /// </summary>
    private Guid? Restore(bool undo)
    {
        if (!(undo ? CanUndo : CanRedo))
            return null;
        CheckForExternalChange();
        if (!(undo ? CanUndo : CanRedo) || Conflict)
            return null;
        try
        {
            var restored = undo ? _history.Undo(Items, ApplyPasswords) : _history.Redo(Items, ApplyPasswords);
            Apply(items =>
            {
                items.Clear();
                items.AddRange(restored.Items);
            });
            ExternalRevision++;
            return restored.Focus;
        }
        catch (InvalidOperationException ex)
        {
            Fail(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PasswordVaultException)
        {
            Fail(CoreStrings.RecoveryFailed + " " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Splits the map into writes and removals, removing only ids that currently have a password.
    /// For {A:"x", B:null, C:null} where only B has one, A is set and B removed.
    /// </summary>
    private void ApplyPasswords(IReadOnlyDictionary<Guid, string?> passwords)
    {
        var values = passwords.Where(p => p.Value is not null)
            .ToDictionary(p => p.Key, p => p.Value!);
        var remove = passwords.Where(p => p.Value is null && HasPassword(p.Key))
            .Select(p => p.Key).ToList();
        if (values.Count > 0)
            Vault.SetPasswords(values);
        if (remove.Count > 0)
            Vault.RemovePasswords(remove);
    }

    /// <summary>
    /// A connections backup first flushes queued edits, so it captures the file as it is in memory,
    /// and throws when changes remain unsaved or in conflict. A vault backup captures the vault
    /// file as it stands.
    /// </summary>
    public BackupVersion CreateBackup(bool vault)
    {
        if (!vault)
        {
            FlushPendingSave();
            if (HasUnsavedChanges || Conflict)
                throw new InvalidOperationException(CoreStrings.RecoveryNeedsSave);
        }
        return Backups.Capture(vault ? Paths.VaultPath : FilePath);
    }

    /// <summary>
    /// The backup is decoded before any state changes, so an unreadable backup throws early. The
    /// method refuses unsaved, conflicted or read-only state, and a file changed on disk since it
    /// was last read. The write expects the current fingerprint, and Adopt then resets the undo
    /// history. Every failure reaches the caller as an exception.
    /// </summary>
    public void RestoreConnections(string backupId)
    {
        var (items, format) = ConnectionFile.Decode(Backups.Read(FilePath, backupId));
        FlushPendingSave();
        if (HasUnsavedChanges || Conflict || IsReadOnly)
            throw new InvalidOperationException(CoreStrings.RecoveryNeedsSave);
        var expected = ConnectionFileFingerprint.Of(FilePath);
        if (expected is not null && expected != _fingerprint)
            throw new InvalidOperationException(CoreStrings.RecoveryChanged);
        var fingerprint = ConnectionFile.Write(items, format, FilePath, Backups,
            new FileRevisionExpectation(expected));
        Adopt(FilePath, items, format, fingerprint);
    }

    /// <summary>
    /// After the vault is restored, the explicit lock is lifted and the stored key is cleared. The
    /// undo history is dropped because its password steps refer to the previous vault.
    /// </summary>
    public void RestoreVault(string backupId, string masterPassword)
    {
        Vault.Restore(Backups.Read(Paths.VaultPath, backupId), masterPassword);
        _explicitlyLocked = false;
        RememberKey(false);
        VaultUnlocked = true;
        _history.Clear();
        ExternalRevision++;
        VaultStateChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns what the tree helper reports; Edit adds an undo step only if the tree actually
    /// changed.
    /// </summary>
    public bool Move(Guid id, Guid? parentId)
    {
        var moved = false;
        Edit(items => moved = ConnectionTree.Move(items, id, parentId), focus: id);
        return moved;
    }

    public bool MoveMany(IReadOnlyList<Guid> ids, Guid? parentId, int index)
    {
        var moved = false;
        Edit(items => moved = ConnectionTree.MoveMany(items, ids, parentId, index), focus: ids.FirstOrDefault());
        return moved;
    }

    public bool MoveTo(Guid id, Guid? parentId, int index)
    {
        var moved = false;
        Edit(items => moved = ConnectionTree.MoveTo(items, id, parentId, index), focus: id);
        return moved;
    }

    public bool Sort(Guid? folderId, bool recursive)
    {
        var changed = false;
        Edit(items => changed = ConnectionTree.Sort(items, folderId, recursive), focus: folderId);
        return changed;
    }

    /// <summary>
    /// The copy gets new ids, mapped old to new in idMap. Passwords are copied to the new ids
    /// unless the vault exists but is locked, in which case the copy is made without them and a
    /// warning is shown. The undo step maps each new id from null to its copied password, so undo
    /// removes the copied passwords and redo writes them again.
    /// </summary>
    public Guid? Duplicate(Guid id)
    {
        var original = Item(id);
        if (original is null)
            return null;
        var (copy, idMap) = ConnectionTree.Duplicated(original);
        if (Vault.Exists && !VaultUnlocked)
            Fail(CoreStrings.PasswordsNotCopied);
        else
            CopyPasswords(idMap);
        CarryTrust(original, copy, idMap);
        var affected = idMap.Values.ToList();
        Edit(items => ConnectionTree.InsertAfter(items, copy, id),
             passwordsBefore: affected.ToDictionary(key => key, _ => (string?)null),
             passwordsAfter: affected.ToDictionary(key => key, Password),
             focus: copy.Id);
        return copy.Id;
    }

    /// <summary>
    /// Walks the original subtree, including its root, and trusts the copy node that idMap maps
    /// each trusted node to; nodes with no mapping are skipped.
    /// </summary>
    private void CarryTrust(ConnectionItem original, ConnectionItem copy, Dictionary<Guid, Guid> idMap)
    {
        var copies = ConnectionTree.Descendants(copy).Prepend(copy).ToDictionary(n => n.Id);
        foreach (var node in ConnectionTree.Descendants(original).Prepend(original))
        {
            if (Trust.IsTrusted(node) && idMap.TryGetValue(node.Id, out var newId) && copies.TryGetValue(newId, out var replacement))
                Trust.Trust(replacement);
        }
    }

    /// <summary>
    /// Holds ids, not snapshots, so a paste copies the items as they are at paste time. Ids no
    /// longer in the tree are dropped, and Adopt empties the list.
    /// </summary>
    private List<Guid> _clipboard = [];

    public bool CanPaste => _clipboard.Any(id => Item(id) is not null);

    public void Copy(IReadOnlyList<Guid> ids)
    {
        // Only topmost ids are kept, so copying a folder together with one of its children copies
        // the child once, inside the folder.
        _clipboard = ConnectionTree.TopmostInTreeOrder(Items, ids);
    }

    /// <summary>
    /// Sources are reduced to topmost ids again because the tree may have changed since Copy;
    /// copies[i] corresponds to sources[i] by index. A copy is renamed with the copy-name format
    /// only when pasted into the parent it came from: copying C from F and pasting with F selected
    /// renames it, while pasting into G keeps the name. An item at the root has a one-element path
    /// and so a null parent, which matches a paste to the root. Returns the new ids of the
    /// top-level copies.
    /// </summary>
    public IReadOnlyList<Guid> Paste(Guid? selection)
    {
        var sources = ConnectionTree.TopmostInTreeOrder(Items, _clipboard);
        if (sources.Count == 0)
            return [];
        var parent = TargetFolder(selection);
        var originals = sources.Select(id => Item(id)!).ToList();
        var (copies, idMap) = ConnectionTree.WithFreshIds(originals);
        for (var i = 0; i < copies.Count; i++)
        {
            var path = ConnectionTree.Path(Items, sources[i]);
            Guid? sourceParent = path.Count > 1 ? path[^2].Id : null;
            if (sourceParent == parent)
                copies[i].Name = string.Format(CoreStrings.CopyName, copies[i].Name);
            CarryTrust(originals[i], copies[i], idMap);
        }
        if (Vault.Exists && !VaultUnlocked)
            Fail(CoreStrings.PasswordsNotCopied);
        else
            CopyPasswords(idMap);
        var affected = idMap.Values.ToList();
        Edit(items =>
        {
            foreach (var copy in copies)
                ConnectionTree.Insert(items, copy, parent);
        }, passwordsBefore: affected.ToDictionary(key => key, _ => (string?)null),
            passwordsAfter: affected.ToDictionary(key => key, Password), focus: copies[0].Id);
        return [.. copies.Select(c => c.Id)];
    }

    /// <summary>
    /// Shared by SaveAs and Export, which have already written the file; a locked vault produces a
    /// warning instead of copies.
    /// </summary>
    private void CopyPasswordsOrWarn(Dictionary<Guid, Guid> idMap, string path)
    {
        // Never silently drop the original secrets: if the source vault is locked we can't read
        // them, so warn instead of copying them as blank.
        if (Vault.Exists && !VaultUnlocked)
        {
            Fail(string.Format(CoreStrings.PasswordsLeftInLockedVault, Path.GetFileName(path)));
            return;
        }
        CopyPasswords(idMap);
    }

    /// <summary>
    /// Reads each old id's password, skips ids without one and writes the rest in one SetPasswords
    /// call. Failures are reported rather than thrown, so the file already written stays.
    /// </summary>
    private void CopyPasswords(Dictionary<Guid, Guid> idMap)
    {
        var passwords = new Dictionary<Guid, string>();
        foreach (var (oldId, newId) in idMap)
        {
            var password = Password(oldId);
            if (password is not null)
                passwords[newId] = password;
        }
        if (passwords.Count == 0)
            return;
        try
        {
            Vault.SetPasswords(passwords);
        }
        catch (PasswordVaultException)
        {
            Fail(CoreStrings.PasswordsNotCopied);
        }
        catch (IOException)
        {
            Fail(CoreStrings.PasswordsNotCopied);
        }
        catch (UnauthorizedAccessException)
        {
            Fail(CoreStrings.PasswordsNotCopied);
        }
    }

    /// <summary>
    /// The name is trimmed; a blank name or one equal to the current name records nothing.
    /// </summary>
    public void Rename(Guid id, string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
            return;
        var item = Item(id);
        if (item is null || item.Name == trimmed)
            return;
        Edit(_ => item.Name = trimmed, focus: id);
    }

    public ResolvedCredentials Credentials(Guid id) =>
        ConnectionTree.ResolveCredentials(Items, id, Password);

    /// <summary>
    /// Passwords are saved first. If that fails, the items are still imported, without their
    /// passwords, after a warning. The items go into a new root folder named from the file name.
    /// </summary>
    public Guid ImportConfCons(ConfConsImportResult result, string fileName)
    {
        try
        {
            Vault.SetPasswords(result.Passwords);
        }
        catch (PasswordVaultException)
        {
            Fail(CoreStrings.PasswordsNotSaved);
        }
        catch (IOException)
        {
            Fail(CoreStrings.PasswordsNotSaved);
        }
        catch (UnauthorizedAccessException)
        {
            Fail(CoreStrings.PasswordsNotSaved);
        }
        var folder = ConnectionItem.Folder(string.Format(CoreStrings.ImportedFolder, fileName), result.Items)!;
        Edit(items => ConnectionTree.Insert(items, folder, null));
        return folder.Id;
    }

    /// <summary>
    /// The loaded items are passed through ReassigningConflictingIds against the current tree
    /// before being wrapped in a root folder named after the file. No passwords are imported, and
    /// the logged count is taken from the imported items.
    /// </summary>
    public Guid? ImportFile(string path)
    {
        List<ConnectionItem> loaded;
        try
        {
            loaded = ConnectionFile.Read(path).Items;
        }
        catch (ConnectionFileException ex)
        {
            Fail(string.Format(CoreStrings.ImportFileFailed, Path.GetFileName(path), ex.Message));
            return null;
        }
        var items = ConnectionTree.ReassigningConflictingIds(loaded, Items);
        var folder = ConnectionItem.Folder(Path.GetFileNameWithoutExtension(path), items)!;
        Edit(items => ConnectionTree.Insert(items, folder, null));
        InfoRaised?.Invoke(string.Format(CoreStrings.LogImportedFile, Path.GetFileName(path), ConnectionTree.AllConnections(items).Count));
        return folder.Id;
    }

    /// <summary>
    /// Exports the subtree with fresh ids and copies the passwords to those ids in the same vault;
    /// the open file stays the same.
    /// </summary>
    public bool Export(Guid? id, string path)
    {
        var (nodes, idMap) = ConnectionTree.WithFreshIds(ConnectionTree.Subtree(Items, id));
        try
        {
            ConnectionFile.Write(nodes, ConnectionFileFormat.Document, path, Backups);
        }
        catch (IOException ex)
        {
            Fail(string.Format(CoreStrings.ExportFailed, ex.Message));
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            Fail(string.Format(CoreStrings.ExportFailed, ex.Message));
            return false;
        }
        CopyPasswordsOrWarn(idMap, path);
        InfoRaised?.Invoke(string.Format(CoreStrings.LogExported, Path.GetFullPath(path), ConnectionTree.AllConnections(nodes).Count));
        return true;
    }

    /// <summary>
    /// Returns how many passwords were written, or 0 after reporting a vault failure.
    /// </summary>
    public int RefreshPasswords(ConfConsImportResult result)
    {
        var matched = ConnectionTree.MatchPasswords(result.Items, result.Passwords, Items);
        try
        {
            Vault.SetPasswords(matched);
        }
        catch (PasswordVaultException)
        {
            Fail(CoreStrings.PasswordsNotSaved);
            return 0;
        }
        catch (IOException)
        {
            Fail(CoreStrings.PasswordsNotSaved);
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            Fail(CoreStrings.PasswordsNotSaved);
            return 0;
        }
        return matched.Count;
    }

    /// <summary>
    /// A test store never reports a remembered key.
    /// </summary>
    public bool HasRememberedKey => !Paths.IsTestStore && _keyStore.Load() != null;

    /// <summary>
    /// Returns false, without raising any error, after an explicit lock, for a test store, when no
    /// vault file exists, when no key is stored or when the key is rejected. Unlike UnlockVault, it
    /// does not raise Changed.
    /// </summary>
    public bool UnlockWithRememberedKey()
    {
        if (_explicitlyLocked || Paths.IsTestStore || !Vault.Exists || _keyStore.Load() is not { } key)
            return false;
        try
        {
            Vault.Unlock(key);
        }
        catch (PasswordVaultException)
        {
            return false;
        }

        VaultUnlocked = true;
        VaultStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// An exception from Unlock reaches the caller before any state changes, so VaultUnlocked is
    /// set only after a successful unlock.
    /// </summary>
    public void UnlockVault(string masterPassword, bool remember)
    {
        Vault.Unlock(masterPassword);
        VaultUnlocked = true;
        _explicitlyLocked = false;
        RememberKey(remember);
        VaultStateChanged?.Invoke();
        Changed?.Invoke();
    }

    public void CreateVault(string masterPassword, bool remember)
    {
        Vault.Create(masterPassword);
        VaultUnlocked = true;
        _explicitlyLocked = false;
        RememberKey(remember);
        VaultStateChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Afterwards the stored key is the vault's current KeyData when remember is true, and cleared
    /// otherwise.
    /// </summary>
    public void ChangeMasterPassword(string newPassword, bool remember)
    {
        Vault.ChangeMasterPassword(newPassword);
        RememberKey(remember);
    }

    /// <summary>
    /// The undo history is cleared because its steps carry passwords. The stored key is cleared
    /// last; a failure there is only reported, since the vault is already locked.
    /// </summary>
    public void LockVault()
    {
        if (!Vault.IsUnlocked)
            return;

        Vault.Lock();
        VaultUnlocked = false;
        // An explicit lock sticks: the remembered key is not used again until the user
        // unlocks, creates or restores the vault.
        _explicitlyLocked = true;
        _history.Clear();
        VaultLocked?.Invoke();
        VaultStateChanged?.Invoke();
        Changed?.Invoke();

        try
        {
            RememberKey(false);
        }
        catch (IOException) { Fail(CoreStrings.RememberKeyClearFailed); }
        catch (UnauthorizedAccessException) { Fail(CoreStrings.RememberKeyClearFailed); }
    }

    /// <summary>
    /// Walks from the item up towards the root and returns the first node that does not inherit its
    /// password, falling back to the root-most node. For path [G, F, C] where C inherits and F does
    /// not, the result is F; if all inherit, G. An id not in the tree gives an empty path and null.
    /// </summary>
    public Guid? PasswordSource(Guid id)
    {
        var path = ConnectionTree.Path(Items, id);
        for (var i = path.Count - 1; i >= 0; i--)
            if (!path[i].InheritPassword || i == 0)
                return path[i].Id;
        return null;
    }

    /// <summary>
    /// Deletes the vault, clears the undo history and the stored key, then locks and raises the
    /// lock events.
    /// </summary>
    public void ResetVault()
    {
        Vault.Delete();
        _history.Clear();
        RememberKey(false);
        Vault.Lock();
        VaultUnlocked = false;
        VaultLocked?.Invoke();
        VaultStateChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Same sequence as ResetVault, with the corrupt vault moved aside instead of deleted.
    /// </summary>
    public void MoveAsideCorruptVault()
    {
        Vault.MoveAsideCorrupt();
        _history.Clear();
        RememberKey(false);
        Vault.Lock();
        VaultUnlocked = false;
        VaultLocked?.Invoke();
        VaultStateChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Saving null clears the stored key; a test store never touches the key store.
    /// </summary>
    private void RememberKey(bool remember)
    {
        if (Paths.IsTestStore)
            return;
        _keyStore.Save(remember ? Vault.KeyData : null);
    }

    public string? Password(Guid id) => Vault.Password(id);
    public bool HasPassword(Guid id) => Vault.HasPassword(id);

    /// <summary>
    /// Writes straight to the vault. It is neither recorded in the undo history nor marks the
    /// connections file unsaved.
    /// </summary>
    public void SetPassword(string password, Guid id)
    {
        try
        {
            Vault.SetPassword(password, id);
        }
        catch (PasswordVaultException)
        {
            Fail(CoreStrings.PasswordNotSaved);
        }
        catch (IOException)
        {
            Fail(CoreStrings.PasswordNotSaved);
        }
        catch (UnauthorizedAccessException)
        {
            Fail(CoreStrings.PasswordNotSaved);
        }
    }

    /// <summary>
    /// Shared empty map used when Edit gets no password maps.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, string?> NoPasswords = new Dictionary<Guid, string?>();

    /// <summary>
    /// Queued edits are saved synchronously on the calling thread before the watcher and timer are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        FlushPendingSave();
        _watcher?.Dispose();
        _saveTimer.Dispose();
    }
}
