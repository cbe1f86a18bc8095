/*
 * Error kinds for a shared file write: ConnectionFile.Write throws Busy when the file exists but
 * cannot be read, and Changed when it no longer matches the expected revision.
 */
namespace MRemoteWin.Core;

public enum SharedFileWriteErrorKind
{
    Busy,
    Changed
}
