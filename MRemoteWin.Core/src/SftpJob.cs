using System;

namespace MRemoteWin.Core;

/// <summary>One transfer row: what moves where, how far it got, and why it stopped.</summary>
public sealed record SftpJob(
    Guid Id,
    SftpDirection Direction,
    string Local,
    string Remote,
    SftpJobState State = SftpJobState.Queued,
    ulong Transferred = 0,
    ulong Total = 0,
    string? Error = null);
