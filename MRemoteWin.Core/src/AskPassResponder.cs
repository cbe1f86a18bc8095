using System;
using System.Threading.Tasks;

namespace MRemoteWin.Core;

/// <summary>One prompt for the user, and whether its answer must be hidden.</summary>
public sealed record AskPassQuestion(string Prompt, bool IsSecret);

/// <summary>Offer the stored password to one login prompt; host, username, passphrase, and code questions stay interactive.</summary>
public sealed class AskPassResponder
{
    private readonly Func<string?> _stored;
    private readonly Func<AskPassQuestion, Task<string?>> askUser;
    private bool _used;

    /// <param name="storedPassword">Offered as is to the first password prompt.</param>
    public AskPassResponder(string? storedPassword, Func<AskPassQuestion, Task<string?>> askUser)
        : this(() => storedPassword, askUser)
    {
    }

    /// <param name="storedPassword">Consulted only when ready, so the vault is not unlocked up front.</param>
    public static AskPassResponder FromProvider(Func<string?> storedPassword, Func<AskPassQuestion, Task<string?>> askUser)
        => new(storedPassword, askUser);

    /// <param name="expectedPasswordPrompt">The real ssh/plink prompt shape; with it, unusual password prompts stay interactive.</param>
    public static AskPassResponder ForConnection(SshSettings settings, Func<string?> storedPassword, Func<AskPassQuestion, Task<string?>> askUser, string? expectedPasswordPrompt = null)
        => new(() => SshOptions.AllowsAutomaticPassword(settings) ? storedPassword() : null, askUser, expectedPasswordPrompt);

    private AskPassResponder(Func<string?> storedPassword, Func<AskPassQuestion, Task<string?>> askUser, string? expectedPasswordPrompt = null)
    {
        _expectedPasswordPrompt = expectedPasswordPrompt;
        _stored = storedPassword;
        this.askUser = askUser;
    }

    private readonly string? _expectedPasswordPrompt;

    public Task<string?> AnswerAsync(string prompt)
    {
		// Matches both "Password" and "password" by leaving off the first letter.
		var isPassword = prompt.Contains("assword", StringComparison.Ordinal);
		// The stored password is offered at most once per responder, so a rejected password cannot
		// be retried in a loop.
		if (isPassword && !_used && ( _expectedPasswordPrompt == null || prompt.TrimEnd().Equals(_expectedPasswordPrompt, StringComparison.Ordinal)))
		{
			// The provider is called only here, at the first eligible prompt, and again on later
			// prompts only if it returned nothing.
			var stored = _stored();
			// An empty or null stored password counts as none, and the prompt falls through to the
			// user.
			if (stored is { Length: > 0 })
			{
				_used = true;
				return Task.FromResult<string?>(stored);
			}
		}

        // Everything else goes to the user with a cleaned, bounded prompt; passphrases are secret too.
        return askUser(new(ConnectionTrust.PromptText(prompt, 500), isPassword || prompt.Contains("assphrase", StringComparison.Ordinal)));
    }
}
