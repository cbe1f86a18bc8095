namespace MRemoteWin.Core;

/// <summary>The username, domain and password a connection will actually open with —
/// the connection's own ids when it has any, the global credentials otherwise. The
/// password is still ciphertext here, exactly as stored: resolving decides where the
/// secret comes FROM, decrypting it is a runtime's business — and a runtime that could
/// not open the source never has to learn the value at all.</summary>
public sealed record ResolvedCredentials(string Username, string Domain, string Password)
{
    /// <summary>Nothing to sign in with — the usual default, and the value to fall back
    /// to when a credential id no longer resolves.</summary>
    public static ResolvedCredentials Empty { get; } = new("", "", "");
}
