namespace MRemoteWin.Core;

/// <summary>One remote file's attributes; a value the server did not send is null.</summary>
public sealed record SftpEntry(string Name, ulong? Size, uint? Permissions, uint? Modified)
{
    // The file type sits in the S_IFMT bits of the mode.
    public bool IsDirectory => (Permissions & 0xF000u) == 0x4000u;

    public bool IsFile => (Permissions & 0xF000u) == 0x8000u;
}
