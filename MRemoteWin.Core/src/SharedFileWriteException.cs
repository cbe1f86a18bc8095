namespace MRemoteWin.Core;

/// <summary>
/// A shared write that did not happen: another writer holds the lock (Busy), or the file is no
/// longer the revision the writer expected (Changed). An IOException, so a busy lock is retried
/// like any other failed write.
/// </summary>
public sealed class SharedFileWriteException(SharedFileWriteErrorKind kind)
    : IOException(kind == SharedFileWriteErrorKind.Busy ? CoreStrings.FileBusy : CoreStrings.FileChanged)
{
    public SharedFileWriteErrorKind Kind { get; } = kind;
}
