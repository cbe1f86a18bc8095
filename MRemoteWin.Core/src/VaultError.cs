/*
 * Errors a vault operation can report.
 */
namespace MRemoteWin.Core;

public enum VaultError { WrongPassword, Corrupt, Locked }
