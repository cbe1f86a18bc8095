using System;
using System.Collections.Generic;

namespace MRemoteWin.Core;

/// <summary>
/// State transitions of the transfer queue, kept apart from the transfers themselves. One job runs
/// at a time, so a failed file pauses the rest; cancellation stops it without rolling back completed files.
/// </summary>
public sealed class SftpTransferQueue
{
    private readonly object _gate = new();
    private readonly List<SftpJob> _items = [];
    private Guid? _active;
    private bool _paused;

    public IReadOnlyList<SftpJob> Jobs
    {
        // Returns a copy taken under the lock, so callers can enumerate while jobs change
        // underneath.
        get { lock (_gate) return [.. _items]; }
    }

    public bool Paused
    {
        get { lock (_gate) return _paused; }
    }

    public Guid? Enqueue(SftpDirection direction, string local, string remote)
    {
        lock (_gate)
        {
            // One straight transfer can absorb a tree of any size, so the queue is the
            // resource to bound: a drag-and-drop has no count to preview, and every job
            // holds its paths and eventually an error for the life of the panel.
            if (_items.Count >= 1000) return null;
            var job = new SftpJob(Guid.NewGuid(), direction, local, remote);
            _items.Add(job);
            return job.Id;
        }
    }

    /// <summary>A failure pauses the queue without rolling back completed files; resume continues it.</summary>
    public void Resume()
    {
        lock (_gate) _paused = false;
    }

    /// <summary>
    /// Hands out at most one running job and only while not paused, in the order jobs were
    /// enqueued; null means nothing may start now.
    /// </summary>
    public SftpJob? Next()
    {
        lock (_gate)
        {
            if (_paused || _active != null) return null;
            var index = _items.FindIndex(job => job.State == SftpJobState.Queued);
            if (index < 0) return null;
            // Records are immutable, so the list slot is replaced rather than mutated; the
            // returned value is a snapshot of that replacement.
            _items[index] = _items[index] with { State = SftpJobState.Running };
            _active = _items[index].Id;
            return _items[index];
        }
    }

    /// <summary>
    /// Samples for a job that is not the active one are dropped, so a finished or cancelled job
    /// cannot be revived by a stray callback.
    /// </summary>
    public void Progress(Guid id, ulong completed, ulong total)
    {
        lock (_gate)
        {
            var index = _items.FindIndex(job => job.Id == id);
            // A byte can complete once (a late sample must not move the row backwards), and the
            // transferred bytes of one file never exceed that file's own size.
            if (_active != id || index < 0 || completed > total || completed < _items[index].Transferred) return;
            _items[index] = _items[index] with { Transferred = completed, Total = total };
        }
    }

    /// <summary>Queued work is no longer eligible, while running work asks its callback to abandon its connection attempt.</summary>
    public bool Cancel(Guid id)
    {
        lock (_gate)
        {
            var index = _items.FindIndex(job => job.Id == id);
            if (index < 0) return false;
            if (_items[index].State == SftpJobState.Queued)
            {
                _items[index] = _items[index] with { State = SftpJobState.Cancelled };
                // False because nothing is running for it; only the running job needs its callback
                // told to abandon work.
                return false;
            }
            if (_active == id && _items[index].State == SftpJobState.Running)
            {
                _items[index] = _items[index] with { State = SftpJobState.Cancelling };
                // Pausing here keeps Next from starting another job as soon as the cancelled one
                // finishes.
                _paused = true;
                return true;
            }
            return false;
        }
    }

    public void Finish(Guid id, string? error = null, bool skipped = false)
    {
        lock (_gate)
        {
            var index = _items.FindIndex(job => job.Id == id);
            if (_active != id || index < 0) return;
            var cancelling = _items[index].State == SftpJobState.Cancelling;
            // && binds before ||: a cancelling job that ends with an error counts as cancelled,
            // one that ends without an error still counts as complete.
            var state = skipped || cancelling && error != null ? SftpJobState.Cancelled : error != null ? SftpJobState.Failed : SftpJobState.Completed;
            // Only a failure keeps its message; cancelled and complete rows never carry an error.
            _items[index] = _items[index] with { State = state, Error = state == SftpJobState.Failed ? error : null };
            if (error != null || skipped || cancelling)
            {
                _paused = true;   // Do not silently start unrelated work after a failure or a skipped conflict.
            }
            _active = null;
        }
    }

    public void ClearFinished()
    {
        // Queued, Running and Cancelling rows stay, so the active job is never removed out from
        // under Finish.
        lock (_gate) _items.RemoveAll(job => job.State is SftpJobState.Completed or SftpJobState.Failed or SftpJobState.Cancelled);
    }
}
