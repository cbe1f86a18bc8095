namespace MRemoteWin.Core;

/// <summary>SSH-only options layered onto an <see cref="ConnectionProtocol.Ssh"/> item.</summary>
public sealed record SshSettings
{
    /// <summary>Appended verbatim to the ssh command line.</summary>
    public string ExtraArguments { get; set; } = "";
    /// <summary>Private key path; passed as <c>-i</c> when set (mRemoteNG PuttyPrivateKey).</summary>
    public string IdentityFile { get; set; } = "";
    /// <summary>
    /// Record value equality compares every field here, so a new field is covered by undo no-op
    /// detection without further changes.
    /// </summary>
    public bool UseAgent { get; set; } = true;
    public bool IdentitiesOnly { get; set; }
    /// <summary>ProxyJump host; empty disables.</summary>
    public string JumpHost { get; set; } = "";
    public string JumpUser { get; set; } = "";
    /// <summary>
    /// Kept at 22 even when JumpHost is empty.
    /// </summary>
    public int JumpPort { get; set; } = 22;
}
