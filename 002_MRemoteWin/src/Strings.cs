namespace MRemoteWin;

/// <summary>
/// The program's user-visible texts. Each text takes exactly the placeholders its callers format
/// into it.
/// </summary>
public static class Strings
{
    public static string BridgeFailedMessage => "Moving to the installed version failed: {0}\nYou can install it yourself from {1}.";
    public static string BridgeFailedTitle => "Move failed";
    public static string BridgeLater => "Later";
    public static string BridgeMessage => "An installed version of the program is available. Move your connections and settings to it now?";
    public static string BridgeMove => "Move";
    public static string BridgeSetupFailed => "The installer ended with code {0}.";
    public static string BridgeTitle => "Move to the installed version";
    public static string LogBridgeFailed => "Moving to the installed version failed: {0}";
    public static string Ok => "OK";
    public static string Cancel => "Cancel";
    public static string RdpFatalError => "The RDP control failed (error {0}).";
    public static string RdpLoggedOn => "Logged on.";
    public static string RdpLogonError => "The logon failed (error {0}).";
    public static string RdpMissing => "The Remote Desktop control is not installed on this computer.";
    public static string RdpStartFailed => "The RDP connection could not be started: {0}";
    public static string RdpReasonCode => "Disconnected (reason {0}).";
    public static string Save => "Save";
    public static string SshBadHost => "The host, user name or SSH options cannot be passed to ssh as written.";
    public static string SshExitFailure => "ssh ended with code {0}; the log above says why.";
    public static string SshMissing => "ssh\\ssh.exe or mrm-askpass.exe is missing beside the program.";
    public static string SshRemoteExit => "The remote side ended with code {0}.";
    public static string SshStartFailed => "ssh could not be started: {0}";
    public static string TrustCertificate => "The server's certificate will not be checked.";
    public static string TrustDrives => "Your local drives will be shared with the remote computer.";
    public static string TrustFooter => "Connect only if you trust where this connection came from.";
    public static string TrustSsh => "It passes these ssh options: {0}";
    public static string TrustSshArguments => "Extra arguments: {0}";
    public static string TrustTitle => "Connect to {0}?";
    public static string UpdateDownloadFailed => "The download failed: {0}";
    public static string UpdateDownloading => "Downloading… {0}%";
    public static string UpdateVersions => "Version {1} is available; you have {0}.";
    public static string VaultChangeMessage => "Enter the new master password twice.";
    public static string VaultChangeTitle => "Change the master password";
    public static string VaultCorrupt => "The vault file is damaged. Forget it to start a new, empty vault; the damaged file is kept as .corrupt.";
    public static string VaultCreateMessage => "Passwords are kept encrypted with a master password. Enter it twice.";
    public static string VaultCreateTitle => "Create the vault";
    public static string VaultFailed => "The vault could not be opened or saved: {0}";
    public static string VaultMismatch => "The two passwords differ.";
    public static string VaultOpen => "Unlock";
    public static string VaultUnlockMessage => "Enter the master password to use the saved passwords.";
    public static string VaultUnlockTitle => "Unlock the vault";
    public static string VaultWrongPassword => "The master password is wrong.";
}
