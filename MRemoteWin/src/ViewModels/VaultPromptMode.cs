namespace MRemoteWin.ViewModels;

/// <summary>What the vault dialog asks for.</summary>
public enum VaultPromptMode { Create, Unlock, Change }
