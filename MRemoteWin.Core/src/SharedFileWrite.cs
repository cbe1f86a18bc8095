using System;
using System.IO;

namespace MRemoteWin.Core;

// Serialises the apply -> write window against this and every other mRemoteFG
// instance writing the same target. The lock file carries no ownership record:
// a crash strands it, and CreateNew then reports persistent busyness until it
// is removed by hand. No liveness probe, no reclaim, and none must be added
// (specs/file-integrity.md "Busy is final, the file is never changed").
public static class SharedFileWrite
{
    /// <summary>
    /// The lock sits beside the full target path, so every writer of the same file contends for the
    /// same lock name.
    /// </summary>
    public static string LockPath(string target) => Path.GetFullPath(target) + ".mremotefg-write-lock";

    public static T WithLock<T>(string target, Func<T> body)
    {
        string lockPath = LockPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        FileStream lockStream;
        try
        {
            // CreateNew fails if the lock already exists, which is what makes acquisition
            // exclusive across processes.
            lockStream = new FileStream(lockPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.Read);
        }
        catch (IOException) when (File.Exists(lockPath) || Directory.Exists(lockPath))
        {
            // Only an existing lock counts as busy; any other IOException, such as a missing
            // drive, propagates unchanged.
            throw new SharedFileWriteException(SharedFileWriteErrorKind.Busy);
        }

        try
        {
            return body();
        }
        finally
        {
            // The stream is closed before the delete, because on Windows an open handle would make
            // the delete fail.
            lockStream.Dispose();
            try { File.Delete(lockPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
